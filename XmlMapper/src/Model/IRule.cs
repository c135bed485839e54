/*
 * Contract for one import rule, which reads values from the document at its xpath and writes them
 * into its table, either merged into an existing row or inserted, as MergedRule says. Ddl adds the
 * rule's part of the table definitions. Execute walks the document with a DmlExecuteStatus and
 * returns name, column and value triples. The Clone family copies the rule for another table, name
 * or xpath. T is covariant and limited to classes, so a rule of any concrete type fits where
 * IRule<Object> is needed, as in the toExclude sets, and Clone, CloneWithXpath and SetXpath return
 * T so chained calls keep the concrete type.
 */
using System;
using System.Collections.Generic;
using XmlMapper.Dto;
using static XmlMapper.Utils;


namespace XmlMapper.Model
{
    /// <summary>
    /// A rule on the import.
    /// </summary>
    public interface IRule<out T>
        where T : class
    {
        /// <summary>
        /// The identifier of the rule.
        /// </summary>
        int Id
        {
            get;
        }
        // Rule associated table

        /// <summary>
        /// Table the rule and its subrules write into.
        /// </summary>
        Table Table
        {
            get;
        }

        /// <summary>
        /// Returns the DDL needed the set the DDL referring this rule and its subrules.
        /// </summary>
        /// <param name="status">The status of the DDL construction.</param>
        void Ddl(DdlBuildStatus status);
        /// <summary>
        /// Returns the xpath of the rule.
        /// </summary>
        string Xpath
        {
            get;
        }
        // Should the rule be inserted of added into a table already existing


        /// <summary>
        /// Tells if the rule should be merged (<code>true</code>) or inserted (<code>false</code>).
        /// </summary>
        bool MergedRule { get; set; }





        /// <summary>
        /// Generates a new rule instance associated to the given table with the given name and where all referenced rule are in the given excludes set.
        /// </summary>
        /// <param name="table">The table of the new rule.</param>
        /// <param name="name">The name of the new rule. (Can be <code>null</code> for no name.)</param>
        /// <param name="toExclude">Referenced rules to exclude.</param>
        /// <returns>The cloned rule.</returns>
        T Clone(Table table, string name = null, ISet<IRule<Object>> toExclude = null);




        /// <summary>
        /// Updates the xpath of the rule.
        /// </summary>
        /// <param name="xpath">The new xpath. (Can be <code>null</code> for no xpath.)</param>
        /// <returns>This rule.</returns>
        T SetXpath(string xpath = null);




        /// <summary>
        /// Generates a new rule instance with a new xpath associated to the given table with the given name and where all referenced rule are in the given excludes set.
        /// </summary>
        /// <param name="table">The table of the new rule.</param>
        /// <param name="name">The name of the new rule. (Can be <code>null</code> for no name.)</param>
        /// <param name="xpath">The new xpath of the new rule. (Can be <code>null</code> to generate a rule without a xpath.)</param>
        /// <param name="toExclude">Referenced rules to exclude.</param>
        T CloneWithXpath(Table table, string name = null, string xpath = null, ISet<IRule<Object>> toExclude = null);



        /// <summary>
        /// Returns the result of the execution of the rule and its subrules.
        /// 
        /// The returns of the execution is the list of all names and their associated values of non-system columns of the rule and its subrules
        /// and the list of all reference that the insert needs to set.
        /// </summary>
        /// <param name="status">The status of the execution.</param>
        /// <returns>The list of names with their columns and values.</returns>
        List<Tuple<string, ColumnRule, System.Object>> Execute(DmlExecuteStatus status);
    }
}
