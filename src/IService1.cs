/*
 * Declares the service contract: a JSON POST at /UpdateDets that takes a ReqStructure and returns
 * a raw Message whose body the implementation writes itself.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace UpDet
{
    [ServiceContract]
    public interface IService1
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "/UpdateDets", RequestFormat = WebMessageFormat.Json,
                                              ResponseFormat = WebMessageFormat.Json,
                                              Method = "POST")]
        System.ServiceModel.Channels.Message GetData(ReqStructure req);
    }

   
}
