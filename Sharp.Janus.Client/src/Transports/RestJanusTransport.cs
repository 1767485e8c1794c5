using RestSharp;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.ResponseRequest;

namespace Sharp.Janus.Client.Transports;

public class RestJanusTransport : JanusTransport
{
    private RestClient _client;

    public RestJanusTransport(string url):base(url)
    {
        _client=new RestClient(url);
    }

    public T Execute<T>(long? handleId, Method method, string? requestMsg = null) where T : JanusBaseResponse
    {
        return null;
    }

    /// <summary>
    /// The suffixUrl argument is not used; the request always goes to the client's base url.
    /// </summary>
    private RestRequest CreatePostRequest(string suffixUrl, string requestMsg)
    {

        String endpoint = "";
        RestRequest request = new RestRequest(endpoint, Method.Post);
        request.RequestFormat = DataFormat.Json;
        request.AddBody(requestMsg);
        return request;
    }

    private RestRequest CreateGetRequest(string suffixUrl)
    {
        // For example a suffix of 123 gives the endpoint 123/.
        string endpoint = suffixUrl + "/"; //janus note  - The trailing slash is optional.
        // For a GET request, you typically request information from the server. 
        // It uses query parameters in the URL to specify the desired resource.
        RestRequest request = new RestRequest(endpoint, Method.Get);
        request.RequestFormat = DataFormat.Json;
        return request;
    }


    public override void Send(string data)
    {
        //not being used
    }

    public override void Dispose()
    {
        _client.Dispose();
    }
}
