/*
 * Builds Oracle-style DDL as text: a CREATE TABLE that holds only the primary-key columns and
 * their constraint, a CREATE SEQUENCE, ALTER TABLE ADD statements for further columns, and
 * foreign-key constraints. Column types come from a static map of CLR types to NUMBER, VARCHAR2,
 * DATE or BLOB, followed by an optional size suffix taken from the column. Nothing is executed
 * here; the methods only return strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using XmlMapper.Dto;
using XmlMapper.Model;

namespace XmlMapper.Generator
{
    public static class DdlGenerator
    {
        /// <summary>
        /// bool is stored as NUMBER as well, and char shares VARCHAR2 with string.
        /// </summary>
        private static readonly Dictionary<System.Type, string> _typeMap = new Dictionary<System.Type, string>();

        static DdlGenerator()
        {
            _typeMap[typeof(bool)] = "NUMBER";
            _typeMap[typeof(byte)] = "NUMBER";
            _typeMap[typeof(decimal)] = "NUMBER";
            _typeMap[typeof(double)] = "NUMBER";
            _typeMap[typeof(float)] = "NUMBER";
            _typeMap[typeof(int)] = "NUMBER";
            _typeMap[typeof(long)] = "NUMBER";
            _typeMap[typeof(sbyte)] = "NUMBER";
            _typeMap[typeof(short)] = "NUMBER";
            _typeMap[typeof(uint)] = "NUMBER";
            _typeMap[typeof(ulong)] = "NUMBER";
            _typeMap[typeof(ushort)] = "NUMBER";
            _typeMap[typeof(char)] = "VARCHAR2";
            _typeMap[typeof(string)] = "VARCHAR2";
            _typeMap[typeof(System.DateTime)] = "DATE";
            _typeMap[typeof(System.Byte[])] = "BLOB";
        }

        /// <summary>
        /// Only CreateForeignKey changes this, adding one per call, so constraint names get
        /// increasing suffixes within the process.
        /// </summary>
        private static int _foreignKeyId = 0;

        public static string CreateTableSkeleton(Table table)
        {
            var primaryKeyList = table.PrimaryKeyColumns.ToList();
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("CREATE TABLE {0}(", table.FullName));
            bool first = true;
            foreach(var col in primaryKeyList)
            {
                if(first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(", ");
                }
                // Each key column goes on its own line as name, type and NOT NULL, and every
                // column after the first is preceded by a comma.
                sb.AppendLine(string.Format("{0} {1} NOT NULL", col.Name, GetType(col)));
            }

            // The constraint is named from the short table name plus _PK, not from FullName.
            sb.Append(string.Format(", CONSTRAINT {0}_PK PRIMARY KEY(", table.Name));
            {
                first = true;
                foreach (var col in primaryKeyList)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append(", ");
                    }

                    sb.AppendLine(col.Name);
                }
            }

            sb.AppendLine(")");

            // The earlier closing parenthesis ends the key list, and this one ends the column
            // list.
            sb.AppendLine(");");
            return sb.ToString();
        }

        public static string CreateSequence(ColumnRule column)
        {
            StringBuilder sb = new StringBuilder();
            if (column.HasSequence)
            {
                // SchemaPrefix is put directly in front of the sequence name; a column without a
                // sequence yields an empty string.
                sb.Append(string.Format("CREATE SEQUENCE {0}{1} NOCACHE", column.Table.SchemaPrefix, column.Sequence));
                sb.AppendLine(";");
            }
            return sb.ToString();
        }

        public static string CreateColumn(ColumnRule column, Table table, string prefix = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ALTER TABLE ");
            sb.Append(table.FullName);
            sb.AppendLine(" ADD(");
            // A multiple column becomes one column per occurrence: with Multiplicity 3, the merged
            // name gets the suffixes 1, 2 and 3.
            if (column.IsNotMultiple)
            {
                sb.AppendLine(string.Format("{0} {1}", Utils.MergeNames(prefix, column.Name), GetType(column)));
            }
            else
            {
                bool first = true;
                for (int i = 1; i <= column.Multiplicity; i++)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        sb.Append(", ");
                    }

                    sb.AppendLine(string.Format("{0}{1} {2}", Utils.MergeNames(prefix, column.Name), i, GetType(column)));
                }
            }
            sb.AppendLine(");");
            return sb.ToString();
        }

        private static string GetType(ColumnRule column)
        {
            StringBuilder sb = new StringBuilder();
            // A null or unmapped type produces ERROR_ followed by the type name, or ERROR_NULL, in
            // the DDL instead of throwing.
            if (column.Type != null && _typeMap.ContainsKey(column.Type))
            {
                sb.Append(_typeMap[column.Type]);
            }
            else
            {
                sb.Append(string.Format("ERROR_{0}", column.Type?.Name ?? "NULL"));
            }
            ITypeSize typeSize = column.Size;
            if (typeSize != null)
            {
                // The suffix is appended as given, right after the type name.
                sb.Append(typeSize.DdlTypeSuffix);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The ALTER targets fkRule.ReferencedTable, whose RefColumns form the key, and REFERENCES
        /// points at table's primary-key columns; the two lists are paired by position, and blank
        /// names are skipped on both sides.
        /// </summary>
        public static string CreateForeignKey(IExternalReference fkRule, Table table)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;

            sb.AppendLine(string.Format("ALTER TABLE {0} ", fkRule.ReferencedTable.FullName));
            // The name is the short name followed by _FK and the counter, for example ORDERS_FK0
            // and then ORDERS_FK1.
            sb.AppendLine(string.Format("ADD CONSTRAINT {0}_FK{1} ", fkRule.ReferencedTable.Name, _foreignKeyId++));
            sb.AppendLine("FOREIGN KEY(");

            foreach (var refCol in fkRule.RefColumns)
            {
                if (string.IsNullOrWhiteSpace(refCol))
                {
                    continue;
                }

                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(", ");
                }

                sb.AppendLine(refCol);
            }

            sb.AppendLine(string.Format(") REFERENCES {0}( ", table.FullName));

            first = true;

            foreach (var primaryKey in table.PrimaryKeyColumns.Select(c => c.Name))
            {
                if (string.IsNullOrWhiteSpace(primaryKey))
                {
                    continue;
                }

                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(", ");
                }

                sb.AppendLine(primaryKey);
            }

            sb.AppendLine(");");

            return sb.ToString();
        }
    }
}
