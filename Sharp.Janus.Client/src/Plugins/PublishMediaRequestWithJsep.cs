/*
 * Adds an optional jsep to a publish request. The factory sets janus, a new GUID transaction and
 * the body, and copies jsep only when it is non-null.
 */
using CSharp.WebRTC.Interfaces;
using System;
using Sharp.Janus.Client.ResponseRequest;
namespace Sharp.Janus.Client.Plugins
{
    public class PublishMediaRequestWithJsep : PublishMediaRequestWithOutJsep
    {
        public Jsep jsep { get; set; }

        public static PublishMediaRequestWithJsep GetPublishMediaRequest(string janus, MediaPayload body,Jsep jsep)
        {
            string guid = Guid.NewGuid().ToString();
            PublishMediaRequestWithJsep request = new PublishMediaRequestWithJsep();
            request.janus = janus;
            request.transaction = guid;
            request.body = body;
            if (jsep != null)
                request.jsep = jsep;
            return request;
        }
    }
}
