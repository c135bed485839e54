/*
 * Gives the size part of a column type such as VARCHAR. Default tells whether the type keeps its
 * default size; DdlTypeSuffix holds the DDL text to append when it does not.
 */
using XmlMapper.Dto;


namespace XmlMapper.Model
{
    /// <summary>
    /// Manages type of any size needed (e.g. VARCHAR).
    /// </summary>
    public interface ITypeSize
    {
        /// <summary>
        /// Tells if the type size is a default.
        /// </summary>
        bool Default
        {
            get;
        }
        /// <summary>
        /// The DDL string of the size if not default.
        /// </summary>
        string DdlTypeSuffix
        {
            get;
        }

    }
}
