/*
 * Builds success-or-failure results as either a ServiceResponseContract or a ServiceResponse;
 * DBHelper uses the latter.
 */
namespace WelteRa.Business
{
    using System;
    using DallatroData.DataContracts;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using WelteRa.SessionManagement;
    using WelteRa;
    using DallatroData.Entities;

    public class ServiceHelper
    {
        /// <summary>
        /// errorMessage defaults to an empty string, so a success result carries "" rather than
        /// null.
        /// </summary>
        public ServiceResponseContract CreateResponseContract(bool success, String errorMessage = "")
        {
            ServiceResponseContract serviceResponseContract = new ServiceResponseContract();
            serviceResponseContract.Success = success;
            serviceResponseContract.ErrorMessage = errorMessage;

            return serviceResponseContract;
        }

        /// <summary>
        /// Does the same as CreateResponseContract but returns ServiceResponse, the type the
        /// DBHelper write methods return.
        /// </summary>
        public ServiceResponse CreateResponse(bool success, String errorMessage = "")
        {
            ServiceResponse serviceResponse = new ServiceResponse();
            serviceResponse.Success = success;
            serviceResponse.ErrorMessage = errorMessage;

            return serviceResponse;
        }

       
    }
}
