/*
 * Fetches text over HTTP GET and declares the classes that a claim-detail JSON reply is read into.
 * callgetApi reports success through its bool result and returns either the body or an error
 * message through the same ref string, so the caller must check the bool before parsing. The
 * remaining classes are plain property bags. getClaimRes is the root and holds a ClaimDetail and a
 * Response status. Most leaves are name/value string pairs, and Requirements nests Row, Column and
 * ChildRow into a tree of any depth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace UpDet
{
    public class getClaimAPIRequest
    {

        /// <summary>
        /// Sends a GET to url and, on success, overwrites response with the whole body and returns
        /// true. Any exception yields false with response set to the exception message instead of a
        /// body; this includes a failed connection, a timeout, or an error status that makes
        /// GetResponse throw a WebException. The caller's earlier response value is always
        /// replaced.
        /// </summary>
        public bool callgetApi(string url, ref string response)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.ContentType = "application/json";
                // Timeout is in milliseconds, so 100000 allows 100 seconds before a WebException
                // is thrown.
                request.Timeout = 100000;

                // A null proxy sends the request directly rather than through any proxy configured
                // for the process.
                request.Proxy = null;
                using (var webResponse = request.GetResponse())
                {
                    // The body is decoded as UTF-8 whatever charset the server declares.
                    var reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
                    response = reader.ReadToEnd();
                    if (webResponse != null) webResponse.Close();
                }
                return true;

            }
            catch (Exception ex)
            {
                (ex as WebException)?.Response?.Close();
                // Only the message text is kept, so the status code and any error body the server
                // sent are not passed back to the caller.
                response = ex.Message;
                return false;
            }

        }
    }

    /// <summary>
    /// Same shape as RowAttributes: a named value that may also carry repeated sets of name/value
    /// attributes.
    /// </summary>
    public class ClaimdetailAttribute
    {
        public string name { get; set; }
        public string value { get; set; }
        public List<MultisetAttribute> multisetAttribute { get; set; }
    }
    
    public class CoverSetAttribute
    {
        public string name { get; set; }
        public string value { get; set; }
    }
    
    public class RowAttributes
    {
        public string name { get; set; }
        public string value { get; set; }
        public List<MultisetAttribute> multisetAttribute { get; set; }
    }
    
    /// <summary>
    /// One multiset entry is a list of name/value Attributes, and a list of these entries holds
    /// repeated sets under one named attribute.
    /// </summary>
    public class MultisetAttribute
    {
        public List<Attributes> attributes { get; set; }
    }
    
    /// <summary>
    /// A grid row identified by setId, carrying its own attribute list.
    /// </summary>
    public class EntityGridRows
    {
        public string setId { get; set; }
        public List<RowAttributes> rowAttributes { get; set; }
    }
    
    public class EntityHeads
    {
        public string entityType { get; set; }
        public string entityHeadCode { get; set; }
        public string entityHeadName { get; set; }
        public string discountAmount { get; set; }
        public string discountReason { get; set; }
        public List<EntityGridRows> entityGridRows { get; set; }
    }
    
    /// <summary>
    /// A cover pairs its own name/value attributes with a list of entity heads.
    /// </summary>
    public class ListOfCovers
    {
        public List<CoverSetAttribute> coverSetAttribute { get; set; }
        public List<EntityHeads> entityHeads { get; set; }
    }
    
    public class Attributes
    {
        public string name { get; set; }
        public string value { get; set; }
    }
    
    public class ClaimPaymentDetail
    {
        public List<Attributes> attributes { get; set; }
    }
    
    public class PaymentCycleDetails
    {
        public string name { get; set; }
        public string value { get; set; }
    }
    
    public class PaymentCycle
    {
        public List<PaymentCycleDetails> paymentCycleDetails { get; set; }
    }
    
    /// <summary>
    /// Holds one detail attribute list plus any number of payment cycles, each again a list of
    /// name/value pairs.
    /// </summary>
    public class ClaimPayment
    {
        public ClaimPaymentDetail claimPaymentDetail { get; set; }
        public List<PaymentCycle> paymentCycle { get; set; }
    }
    
    /// <summary>
    /// A column can hold child rows, and each child row holds Rows of Columns again, so
    /// requirements form a recursive tree whose depth the JSON decides.
    /// </summary>
    public class Column
    {
        public string name { get; set; }
        public string value { get; set; }
        public List<ChildRow> childRows { get; set; }
    }
    
    public class ChildRow
    {
        public List<Row> rows { get; set; }
    }
    
    public class Row
    {
        public List<Column> columns { get; set; }
    }
    
    public class Requirements
    {
        public List<Row> rows { get; set; }
    }
    
    public class claimFollowUp
    {
        public string createdBy { get; set; }
        public string eventCode { get; set; }
        public string followUpDescription { get; set; }
        public string followUpStatusCode { get; set; }
        public string followUpTime { get; set; }
        public string remarks { get; set; }
        public string updatedBy { get; set; }
    }
    
    public class ContactDetails
    {
        public string typeOfContact { get; set; }
        public string effectiveDate { get; set; }
        public string addressLine1 { get; set; }
        public string addressLine2 { get; set; }
        public string addressLine3 { get; set; }
        public string pinCode { get; set; }
        public string districtCode { get; set; }
        public string cityCode { get; set; }
        public string stateCode { get; set; }
        public string countryCode { get; set; }
        public string telephoneNumber { get; set; }
        public string mobileNumber { get; set; }
        public string faxNumber { get; set; }
        public string email1 { get; set; }
        public string email2 { get; set; }
        public string email3 { get; set; }
    }
    
    public class Party
    {
        public string indvOrOrg { get; set; }
        public string partyCode { get; set; }
        public string initial { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
        public string otherName { get; set; }
        public string businessName { get; set; }
        public string dateofBirth { get; set; }
        public string citizenshipId { get; set; }
        public string sex { get; set; }
        public string nationality { get; set; }
        public string occupation { get; set; }
        public string parentPartyCode { get; set; }
        public string effectiveDate { get; set; }
        public string company { get; set; }
        public List<ContactDetails> contactDetails { get; set; }
        public List<string> partyDetails { get; set; }
    }
    
    public class Relations
    {
        public string role { get; set; }
        public Party party { get; set; }
        public List<RelationAttribute> relationAttribute { get; set; }
    }
    
    public class RelationAttribute
    {
        public string name { get; set; }
        public string value { get; set; }
    }
    
    public class Notes
    {
        public List<NoteProperty> noteproperty { get; set; }
    }
    
    public class NoteProperty
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class Documents
    {
        public List<Document> document { get; set; }
    }
    

    public class Document
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Root claim record. Amounts and dates are typed as strings, so any parsing into numbers or
    /// dates is left to the code that reads them.
    /// </summary>
    public class ClaimDetail
    {
        public string claimNumber { get; set; }
        public string status { get; set; }
        public string pol_policy_number { get; set; }
        public string claimIntimationDate { get; set; }
        public string renewalFlag { get; set; }
        public string cancellationDate { get; set; }
        public string reopenIndicator { get; set; }
        public string TotalClaimedAmount { get; set; }
        public List<ClaimdetailAttribute> claimdetailAttribute { get; set; }
        public List<ListOfCovers> listOfCovers { get; set; }
        public List<ClaimPayment> claimPayment { get; set; }
        public List<Notes> notes { get; set; }
        public List<Documents> documents { get; set; }
        public List<Requirements> requirements { get; set; }
        public List<claimFollowUp> claimFollowUp { get; set; }
        public List<Relations> relations { get; set; }
    }
    
    /// <summary>
    /// Status block of the reply, returned alongside claimDetail.
    /// </summary>
    public class Response
    {
        public string responseCode { get; set; }
        public string responseMessage { get; set; }
        public string messages { get; set; }
    }
    
    /// <summary>
    /// Root object of the claim reply, pairing the claim record with the status block.
    /// </summary>
    public class getClaimRes
    {
        public ClaimDetail claimDetail { get; set; }
        public Response response { get; set; }
    }    
}
