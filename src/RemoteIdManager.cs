using System.Collections.Generic;

/// <summary>
/// Data Store Managment implementation for PS (Zalvario premium).
/// </summary>
namespace Zalvario.Meep.Connector.QuanoRen
{
    public class RemoteIdManager : IRemoteIdManager
    {
        /// <summary>
        /// Return list of checkbook Ids (API keys).
        /// </summary>
        /// <returns>List of checkbook Ids</returns>
        public List<string> GetRemoteIdList(string connectionString, string dbName)
        {
            var lst = new List<string>();
            // The arguments are ignored. The list always holds the single entry "*".
            lst.Add("*"); // there is always only one
            return lst;
        }
    }
}
