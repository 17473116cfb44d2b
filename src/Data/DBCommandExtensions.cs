/*
 * Runs a query text on a DbCommand and converts its single result to an int, bool or string. Every
 * call first clears the command's parameters, so none may be added beforehand.
 */
namespace SybeVan.ImageManager.Data
{
    using System.Data.Common;
    using System.Globalization;

    public static class DBCommandExtensions
    {
        internal static object ExecuteScalarO(this DbCommand cmd, string commandText)
        {
            if (cmd.Parameters.Count != 0)
            {
                cmd.Parameters.Clear();
            }
            cmd.CommandText = commandText;
            return cmd.ExecuteScalar();
        }

        public static int ExecuteScalarInt(this DbCommand cmd, string commandText, int @default = 0)
        {
            var result = cmd.ExecuteScalarO(commandText) as System.IConvertible;
            // DBNull implements IConvertible but cannot convert to Int32, so it is checked
            // separately and yields the default.
            return result == null || result is System.DBNull ? @default : result.ToInt32(CultureInfo.InvariantCulture);
        }

        public static bool ExecuteScalarBool(this DbCommand cmd, string commandText, bool @default = false)
        {
            // The default maps to 1 or 0, and any nonzero result counts as true: 2 gives true.
            return cmd.ExecuteScalarInt(commandText, @default ? 1 : 0) != 0;
        }

        public static string ExecuteScalarString(this DbCommand cmd, string commandText)
        {
            var value = cmd.ExecuteScalarO(commandText);
            var retVal = value as string;
            // Non-string results use invariant formatting, so 1.5 becomes "1.5". A null result
            // gives null.
            return retVal ?? (value as System.IConvertible)?.ToString(CultureInfo.InvariantCulture);
        }
    }
}
