/*
 * Immutable ICE server entry holding username, credential and URL, with a copy-with-changes
 * method, a dictionary form, a combined hash and a text form.
 */
using System;
using System.Collections.Generic;

namespace CSharp.WebRTC.Interfaces
{
    public class RTCIceServer
    {
        public string UserName { get => _username; }
        public string Password { get => _credential; }
        public string Url { get => _urls; }

        string _username;
        string _credential;
        string _urls;

        public RTCIceServer(string username, string credential, string urls)
        {
            _username = username;
            _credential = credential;
            _urls = urls;
        }

        // 指定パラメータを更新したIceServer情報を構築し返却する
        public RTCIceServer CopyWith(string username, string credential, string urls)
        {
            // A null argument keeps the current value, so CopyWith(null, "x", null) replaces only
            // the credential; a field can be changed this way but never cleared back to null.
            return new RTCIceServer(username ?? _username
                , credential ?? _credential
                , urls ?? _urls);
        }

        public Dictionary<string, object> GetDynamic()
        {
            return new Dictionary<string, object>()
            { { "username" , _username }
            , { "credential" , _credential }
            , { "urls" , _urls }
            };
        }

        /// <summary>
        /// Combines the three string hashes by XOR; it is a plain property and does not override
        /// GetHashCode.
        /// </summary>
        public int HashCode
        {
            get => _username.GetHashCode() ^ _credential.GetHashCode() ^ _urls.GetHashCode();
        }

        public override string ToString()
        {
            return "RTCIceServer[username: " + _username + " " +
                    "credential: " + _credential + " " +
                    "urls: " + _urls + "]";
        }
    }
}
