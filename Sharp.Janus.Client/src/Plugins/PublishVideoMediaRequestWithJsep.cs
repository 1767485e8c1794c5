/*
 * Video publish or start request that carries SDP. The factory sets janus, a fresh GUID
 * transaction and a VideoMediaPayload body, and attaches jsep only when it is non-null; the caller
 * sets the session and handle ids.
 */
using CSharp.WebRTC.Interfaces;
using System;
using Sharp.Janus.Client.ResponseRequest;
namespace Sharp.Janus.Client.Plugins
{
   public class PublishVideoMediaRequestWithJsep : PublishVideoMediaRequestWithOutJsep
    {
        public Jsep jsep { get; set; }

        public static PublishVideoMediaRequestWithJsep GetVideoPublishMediaRequest(string janus, VideoMediaPayload body,Jsep jsep)
        {
            string guid = Guid.NewGuid().ToString();
            PublishVideoMediaRequestWithJsep request = new PublishVideoMediaRequestWithJsep();
            request.janus = janus;
            request.transaction = guid;
            request.body = body;
            if (jsep != null)
                request.jsep = jsep;
            return request;
        }
    }
}
