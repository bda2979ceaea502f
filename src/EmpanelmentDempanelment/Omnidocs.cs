/*
 * Asks an external document store for one claim document and, if the search succeeds, downloads
 * that document. OmnidocsSearch builds a search request from the claim number, the given document
 * id and fixed category and parameter ids. It serializes the request to JSON, posts it through
 * APIRequest.Omnidocscall to the URL in the OmnidocsSearchURL app setting, and deserializes the
 * reply into OmnidocsRes. If the first result's first error entry reports code "0" with "SUCCESS",
 * omnidocsDownload sends a second request for that hit to the OmnidocsDownloadURL setting, and its
 * reply becomes OmnidocsDownloadRes. The remaining classes are plain data shapes whose property
 * names become the JSON keys on both calls.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Script.Serialization;

namespace EmpanelmentDempanelment
{
    public class Omnidocs
    {
        /// <summary>
        /// Request objects and raw JSON strings are instance fields, so one Omnidocs instance
        /// carries them from call to call. Each call rebuilds the lists it sends rather than
        /// appending to earlier ones.
        /// </summary>
        private OmnidocssearchdReq omnidocssearchdReq = new OmnidocssearchdReq();
        private OmnidocsDownloadReq OmnidocsDownloadReq = new OmnidocsDownloadReq();
        private string OmnidocsSearchReq = string.Empty;
        private string OmnidocsSearchRes = string.Empty;
        private string omnidocReqDownload = string.Empty;
        private string omnidocResDownload = string.Empty;

        APIRequest APIRequest = new APIRequest();
        /// <summary>
        /// Results come back only through the ref parameters. omnidocsRes is always replaced by the
        /// deserialized search reply. OmnidocsDownloadRes stays as the caller passed it unless the
        /// search succeeds. The success test reads SearchResponse[0].Error[0], so the reply must
        /// hold at least one response with at least one error entry.
        /// </summary>
        public void OmnidocsSearch(string claimnumber, string medibuddyid, string documentid, ref OmnidocsDownloadRes OmnidocsDownloadRes, ref OmnidocsRes omnidocsRes)
        {
            omnidocssearchdReq.Metadata = new Metadata();
            Sender sender = new Sender();
            sender.LogicalID = "ESB";
            sender.TaskID = "CLAIM";
            sender.ReferenceID = claimnumber;
            // The timestamp uses local server time in a day-first format.
            sender.CreationDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            sender.TODID = claimnumber;
            omnidocssearchdReq.Metadata.Sender = sender;
            omnidocssearchdReq.SearchRequest = new List<SearchRequest>();
            SearchRequest searchRequest = new SearchRequest();
            searchRequest.CategoryID = "1009";
            searchRequest.DocumentID = "";
            searchRequest.ReferenceID = "";
            searchRequest.FileName = "";
            searchRequest.Description = "";
            // Three filters are sent: the claim number, the caller's document id and a fixed
            // source tag. SearchOperator "and" makes the search require all of them together.
            searchRequest.DataClassParam = new List<DataClassParam>();
            DataClassParam dataClassParam = new DataClassParam();
            dataClassParam.DocSearchParamId = "1";
            dataClassParam.Value = claimnumber;
            searchRequest.DataClassParam.Add(dataClassParam);
            dataClassParam = new DataClassParam();
            dataClassParam.DocSearchParamId = "16";
            dataClassParam.Value = documentid;
            searchRequest.DataClassParam.Add(dataClassParam);
            dataClassParam = new DataClassParam();
            dataClassParam.DocSearchParamId = "5";
            dataClassParam.Value = "CLICKPSS";
            searchRequest.DataClassParam.Add(dataClassParam);
            omnidocssearchdReq.SourceSystemName = "ESB";
            omnidocssearchdReq.SearchOperator = "and";
            omnidocssearchdReq.SearchRequest.Add(searchRequest);
            // JavaScriptSerializer takes the JSON key names straight from the property names of
            // the request classes.
            OmnidocsSearchReq = new JavaScriptSerializer().Serialize(omnidocssearchdReq);
            // The raw reply is written into OmnidocsSearchRes through the ref argument and is
            // deserialized on the next line.
            APIRequest.Omnidocscall(ConfigurationManager.AppSettings["OmnidocsSearchURL"], OmnidocsSearchReq, ref OmnidocsSearchRes);
            omnidocsRes = new JavaScriptSerializer().Deserialize<OmnidocsRes>(OmnidocsSearchRes);
            if (omnidocsRes.SearchResponse[0].Error[0].Code == "0" && omnidocsRes.SearchResponse[0].Error[0].Description == "SUCCESS")
            {
                // omnidocsDownload also stores the reply in the same field, so the assignment here
                // only repeats that value.
                omnidocResDownload = omnidocsDownload(omnidocsRes);
                OmnidocsDownloadRes = new JavaScriptSerializer().Deserialize<OmnidocsDownloadRes>(omnidocResDownload);
            }
        }

        /// <summary>
        /// Only the first search hit is used: its image index and file name form the single entry
        /// of the download request. It returns the raw JSON reply.
        /// </summary>
        public string omnidocsDownload(OmnidocsRes omnidocsRes)
        {
            OmnidocsDownloadReq.DownloadRequest = new List<DownloadRequest>();
            DownloadRequest downloadRequest = new DownloadRequest();
            downloadRequest.GlobalId = "";
            downloadRequest.OmniDocImageIndex = omnidocsRes.SearchResponse[0].OmniDocImageIndex.ToString();
            downloadRequest.FileName = omnidocsRes.SearchResponse[0].FileName.ToString();
            OmnidocsDownloadReq.DownloadRequest.Add(downloadRequest);
            OmnidocsDownloadReq.SourceSystemName = "ESB";
            // This Identifier value matches the name of the DownloadResponse.ByteArray property
            // that the reply is read into.
            OmnidocsDownloadReq.Identifier = "ByteArray";
            omnidocReqDownload = new JavaScriptSerializer().Serialize(OmnidocsDownloadReq);
            APIRequest.Omnidocscall(ConfigurationManager.AppSettings["OmnidocsDownloadURL"], omnidocReqDownload, ref omnidocResDownload);
            return omnidocResDownload;
        }
    }

    public class DataClassParam
    {
        public string DocSearchParamId { get; set; }
        public string Value { get; set; }
    }

    public class Metadata
    {
        public Sender Sender { get; set; }
    }

    public class OmnidocsDownloadReq
    {
        public List<DownloadRequest> DownloadRequest { get; set; }
        public string Identifier { get; set; }
        public string SourceSystemName { get; set; }
    }

    public class DataClassParameter
    {
        public string DocSearchParamId { get; set; }
        public string Value { get; set; }
    }

    public class Error
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public class OmnidocsDownloadRes
    {
        public List<DownloadResponse> DownloadResponse { get; set; }
    }

    public class OmnidocssearchdReq
    {
        public Metadata Metadata { get; set; }
        public List<SearchRequest> SearchRequest { get; set; }
        public string SourceSystemName { get; set; }
        public string SearchOperator { get; set; }
    }

    public class Sender
    {
        public string LogicalID { get; set; }
        public string TaskID { get; set; }
        public string ReferenceID { get; set; }
        public string CreationDateTime { get; set; }
        public string TODID { get; set; }
    }

    public class SearchRequest
    {
        public string CategoryID { get; set; }
        public string DocumentID { get; set; }
        public string ReferenceID { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public List<DataClassParam> DataClassParam { get; set; }
    }

    public class OmnidocsRes
    {
        public List<SearchResponse> SearchResponse { get; set; }
    }

    /// <summary>
    /// Error is a list, but callers judge success only by its first element.
    /// </summary>
    public class SearchResponse
    {
        public List<Error> Error { get; set; }
        public string OmniDocImageIndex { get; set; }
        public string FileName { get; set; }
    }

    public class DownloadRequest
    {
        public string GlobalId { get; set; }
        public string OmniDocImageIndex { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>
    /// ByteArray is held as a JSON string, not as bytes; callers copy it unchanged into the
    /// outgoing letter.
    /// </summary>
    public class DownloadResponse
    {
        public string FileName { get; set; }
        public string ByteArray { get; set; }
    }
}
