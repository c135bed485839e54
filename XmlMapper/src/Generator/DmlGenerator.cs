/*
 * Builds parameterised SQL text for inserts, sequence reads and updates. Bind placeholders are
 * numbered :v0, :v1 and so on, in the order the caller must supply the values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using XmlMapper.Dto;
using XmlMapper.Model;

namespace XmlMapper.Generator
{
    public static class DmlGenerator
    {
        /// <summary>
        /// Primary-key columns come first, followed by the given columns, and the placeholders
        /// follow the same order: key ID with columns A and B gives INSERT INTO T(ID, A, B) VALUES
        /// (:v0, :v1, :v2).
        /// </summary>
        public static string InsertInto(Table table, IEnumerable<string> columns)
        {
            int index = 0;
            var cols = table.PrimaryKeyColumns.Select(c => c.Name).ToList();
            cols.AddRange(columns);
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("INSERT INTO {0}(", table.FullName));
            bool first = true;
            foreach (var col in cols)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(", ");
                }
                sb.Append(col);
            }
            sb.AppendLine(") VALUES (");
            first = true;
            foreach (var col in cols)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(", ");
                }
                sb.Append(string.Format(":v{0}", index++));
            }
            sb.AppendLine(")");
            return sb.ToString();
        }

        public static string SelectSequence(ColumnRule column)
        {
            // Reads the next sequence value from DUAL as a single column named COL_SEQ.
            return string.Format(@"SELECT {0}{1}.NEXTVAL COL_SEQ FROM DUAL", 
                column.Table.SchemaPrefix, column.Sequence);
        }

        public static string Update(ColumnRule column, Table table, string prefix = null)
        {
            return Update(new[] { column }, table, prefix);
        }

        /// <summary>
        /// The SET placeholders come first and the WHERE key placeholders continue the same count:
        /// column C with Multiplicity 2 and key ID give C1 = :v0, C2 = :v1 and then ID = :v2.
        /// </summary>
        public static string Update(IEnumerable<ColumnRule> columns, Table table, string prefix = null)
        {
            int index = 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("UPDATE ");
            sb.Append(table.FullName);
            sb.AppendLine(" SET ");
            bool first = true;
            foreach (var columnRule in columns)
            {
                if (columnRule.IsNotMultiple)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append(", ");
                    }
                    sb.AppendLine(string.Format(@"{0} = :v{1}", 
                        Utils.MergeNames(prefix, columnRule.Name), index++));
                }
                else
                {
                    for (int i = 1; i <= columnRule.Multiplicity; i++)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            sb.Append(", ");
                        }
                        sb.AppendLine(string.Format(@"{0}{1} = :v{2}",
                            Utils.MergeNames(prefix, columnRule.Name), i, index++));
                    }
                }
            }

            first = true;
            sb.Append("WHERE ");
            foreach (var primaryKey in table.PrimaryKeyColumns)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append("AND ");
                }
                // Each key condition after the first is joined with AND.
                sb.AppendLine(string.Format(@"{0} = :v{1} ", primaryKey.Name, index++));
            }
            sb.AppendLine();

            return sb.ToString();
        }

    }
}
