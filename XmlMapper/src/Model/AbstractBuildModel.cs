/*
 * Base for buildable models. It holds the rules in order and exposes them read-only, and leaves
 * DDL text generation and DML execution against an XML map to subclasses.
 */
using System.Collections.Generic;
using XmlMapper.Dto;

namespace XmlMapper.Model {
    public abstract class AbstractBuildModel : IBuildable {

        /// <summary>
        /// Subclasses add rules here, and they stay in the order added.
        /// </summary>
        protected readonly List<IRule<object>> RulesMutable = new List<IRule<object>>();

        public IEnumerable<IRule<object>> Rules
        {
            get
            {
                // This wraps the list instead of copying it, so rules added later by subclasses
                // still show through.
                return RulesMutable.AsReadOnly();
            }
        }

        public abstract string GenerateDdl();
        public abstract ICollection<System.Exception> ExecuteDml(IXmlMap document, Utils.ExecuteFunctionType executeFunction, Utils.WarningFunction function = null, Utils.CheckExistingColumnFunction checkExisting = null, IDictionary<string, object> referenceValues = null);
    }
}
