/*
 * Records one position report for the session's user and device as a new LocationHistory row in
 * the admin database. The insert runs at once rather than through the session transaction.
 * Failures come back as an unsuccessful ServiceResponse carrying the exception message and are not
 * written to ErrorLog.
 */
namespace WelteRa.Business
{
    using System;
    using System.Data.SqlClient;
    using System.Data;
    using System.Linq;
    using System.Text;
    using DallatroData.DataContracts;
    using WelteRa.SessionManagement;
    using DallatroData.Entities;

    public class LocationHelper
    {
        public ServiceResponse SaveLocation(DallatroData.Entities.Location location, ActiveSession activeSession)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(WebServiceSession.ConnectionString))
                using (SqlCommand cmd = cn.CreateCommand())
                {
                    
                    StringBuilder sb = new StringBuilder();
                    // Location history goes to AdminDatabase, not the session's database, the same
                    // as ErrorHelper's log.
                    sb.Append("USE " + WebServiceSession.AdminDatabase + ";");
                    sb.Append("INSERT INTO [LocationHistory] (LocationHistoryId, SCCUserId, DeviceId, Latitude, Longitude, DateTime) VALUES (@LocationHistoryId, @SCCUserId, @DeviceId, @Latitude, @Longitude, @DateTime)");                   
                    cmd.CommandText = sb.ToString();

                    cmd.Parameters.Add("@LocationHistoryId", SqlDbType.UniqueIdentifier);
                    // Each call gets a new Guid, so repeated reports of the same point are stored
                    // as separate rows.
                    cmd.Parameters["@LocationHistoryId"].Value = Guid.NewGuid();

                    cmd.Parameters.Add("@SCCUserId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@SCCUserId"].Value = activeSession.SCCUserId;

                    cmd.Parameters.Add("@DeviceId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@DeviceId"].Value = activeSession.DeviceId;

                    

                    cmd.Parameters.Add("@Latitude", SqlDbType.Decimal);
                    cmd.Parameters["@Latitude"].Value = location.Lattitude;

                    cmd.Parameters.Add("@Longitude", SqlDbType.Decimal);
                    cmd.Parameters["@Longitude"].Value = location.Longitude;

                    cmd.Parameters.Add("@DateTime", SqlDbType.DateTime);
                    // location.DateTime is a tick count. For example, 0 becomes year 1, below SQL
                    // Server DateTime's 1753 lower bound, so the insert throws and a failure
                    // response is returned.
                    cmd.Parameters["@DateTime"].Value = new DateTime(location.DateTime);
          
                    cn.Open();
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();
                    cn.Close();
                }
            }
            catch (Exception ex)
            {
                return new ServiceResponse() { Success = false, ErrorMessage = ex.Message };
            }
            return new ServiceResponse() { Success = true };
        }
    }
}
