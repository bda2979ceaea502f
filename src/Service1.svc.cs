/*
 * Declares the request and response shapes of a claim lookup service, and Service1, whose GetData
 * hands each request to a new mapping instance and returns the Message that getresponse builds
 * without changing it. ReqStructure carries only a claim number. RespStructure holds amounts both
 * as strings and as doubles, plus a list of letters that each pair a file name with its content as
 * a string.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using EmpanelmentDempanelment;
using System.Web;

namespace UpDet
{
    public class ReqStructure
    {
        public string claimNo { get; set; }
    }
    public class RespStructure
    {
        public string prineNiaReference { get; set; }
        public string payerClaimNo { get; set; }
        public string approvedAmt { get; set; }
        public string claimAmt { get; set; }
        public double finalClaimedAmount { get; set; }
        public double finalApprovedAmount { get; set; }
        public List<Letter> letters { get; set; }
        public string patientMemberId { get; set; }
        public string policyNo { get; set; }
        public string dateOfAdmission { get; set; }
        public string dateOfDischarge { get; set; }
        public string statusComments { get; set; }
        public string copay { get; set; }
        public string remarks { get; set; }
        public string patientName { get; set; }
        public string transactionId { get; set; }
        public double transactionAmount { get; set; }
        public double tdsAmount { get; set; }
        public string statusID { get; set; }
        public string ProviderId { get; set; }
        public string decisionDate { get; set; }
        public string initiatedDate { get; set; }

    }
    
    public class Letter
    {
        public string fileName { get; set; }
        public string letterStream { get; set; }
    }

    public class Service1 : IService1
    {
        
        /// <summary>
        /// A new mapping object is created on every call, so no state is kept between requests
        /// here.
        /// </summary>
        public Message GetData(ReqStructure req)
        {
            return new mapping().getresponse(req);
        }
    }
}
