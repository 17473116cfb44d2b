/*
 * Describes command parameters by name, type and read/write flags, and turns them into provider
 * parameters attached to a DbCommand. MapSrcParameters and MapDstParameters both go through
 * MapParameters, which builds empty parameters in input order and adds each to the command, so
 * values can later be set by position.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Linq;

namespace SybeVan.ImageManager.Data.Common
{
    public class DBParam
    {
        public DBParam()
        {
            // New parameters take part in both the read side and the write side until a flag is
            // cleared.
            Flags = DBParamFlags.SrcPresent | DBParamFlags.DstPresent;
        }

        public string Name { get; set; }
        public DbType Type { get; set; }
        public DBParamFlags Flags { get; set; }
        public bool IsSrcParam { get { return (Flags & DBParamFlags.SrcPresent) != 0; } }
        public bool IsDstParam { get { return (Flags & DBParamFlags.DstPresent) != 0; } }

        public DbParameter ToEmptyParameter(DbProviderFactory factory)
        {
            // The parameter gets no Value here; it is filled in later, for example by SetParams.
            var param = factory.CreateParameter();
            param.ParameterName = this.Name;
            param.DbType = this.Type;
            return param;
        }
    }

    public static class DbUtils
    {
        public static IList<DbParameter> MapParameters(this DbCommand cmd, DbProviderFactory factory, DBParamFlags flags, IEnumerable<DBParam> @params)
        {
            // A parameter qualifies only if it has every bit in flags; the let clause adds it to
            // cmd.Parameters as a side effect, and ToList makes that happen at call time.
            return (from param in @params
                    where (param.Flags & flags) == flags
                    select param.ToEmptyParameter(factory) into par
                    let index = cmd.Parameters.Add(par)
                    select par).ToList();
        }

        public static IList<DbParameter> MapSrcParameters(this DbCommand cmd, DbProviderFactory factory, IEnumerable<DBParam> @params)
        {
            return cmd.MapParameters(factory, DBParamFlags.SrcPresent, @params);
        }

        public static IList<DbParameter> MapDstParameters(this DbCommand cmd, DbProviderFactory factory, IEnumerable<DBParam> @params)
        {
            return cmd.MapParameters(factory, DBParamFlags.DstPresent, @params);
        }
    }
}
