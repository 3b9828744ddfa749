/*
 * Holds process-wide settings and one shared instance of each helper, all as static members
 * reached from anywhere through this class. The string fields start as null and must be assigned
 * before helpers use them. TransactionHelper, for example, reads ConnectionString and
 * AdminDatabase.
 */
using System;
using WelteRa.Business;
using DallatroUtils;
using WelteRa.SessionManagement;

namespace WelteRa
{
    public static class WebServiceSession
    {
        public static String ConnectionString;
        /// <summary>
        /// This is the name placed after USE in every TransactionHelper query, so every transaction
        /// table is read and written in this database.
        /// </summary>
        public static String AdminDatabase;
        public static String WebServiceAdminToken;
        public static String ForceSyncCommandString;
        public static String SuperAdminUserName;
        public static String SuperAdminPassword;
        public static String ZalverioSuperAdminUserName;
        public static String ZalverioSuperAdminPassword;

        public static SessionHelper SessionHelper = new SessionHelper();

        public static DBHelper DBHelper = new DBHelper();

        public static ErrorHelper ErrorHelper = new ErrorHelper();

        public static LocationHelper LocationHelper = new LocationHelper();

        public static ServiceHelper ServiceHelper = new ServiceHelper();

        public static SyncHelper SyncHelper = new SyncHelper();

        public static UserHelper UserHelper = new UserHelper();

        public static TransactionHelper TransactionHelper = new TransactionHelper();

        public static TypeHelper TypeHelper = new TypeHelper();

        public static CollectionHelper CollectionHelper = new CollectionHelper();

        public static SQLServerQueryHelper SQLServerQueryHelper = new SQLServerQueryHelper();
    }
}
