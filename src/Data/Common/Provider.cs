namespace SybeVan.ImageManager.Data.Common
{
    public enum Provider
    {
        /// <summary>System.Data.Oledb provider: oledbDataAdaptor, oledbconnection, oledbcommand, oledbparameter, oledbtransaction, oledbDataReader</summary>
        OleDB,

        /// <summary>System.Data.sqlite provider: sqliteDataAdaptor, sqliteconnection, sqlitecommand, sqliteparameter, sqlitetransaction, sqliteDataReader</summary>
        SQLite,

        /// <summary>System.Data.sqlclient provider: sqlDataAdaptor, sqlconnection, sqlcommand, sqlparameter, sqltransaction, sqlDataReader</summary>
        SqlDB,

        /// <summary>System.Data.SqlServerCe provider: sqlCeDataAdaptor, sqlCeconnection, sqlCecommand, sqlCeparameter, sqlCetransaction, sqlCeDataReader</summary>
        SqlCE
    };
}
