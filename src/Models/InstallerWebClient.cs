/*
 * A WebClient whose requests carry the executing assembly's full name as User-Agent and share one
 * timeout in milliseconds, 10000 (10 s) by default, applied to the request and, for HTTP, to
 * stream reads and writes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows;

namespace Common.Installer.Core.Models
{
    public class InstallerWebClient: WebClient
    {
        private int _timeout = 10000;

        public InstallerWebClient()
        {
            Headers.Add("User-Agent", Assembly.GetExecutingAssembly().FullName);
        }
	 
        /// <summary>
        /// Affects only requests created after the call; returns this for chaining.
        /// </summary>
        public WebClient SetTimeout(int timeout)
        {
            _timeout = timeout;
            return this;
        }
 
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request != null)
            {
                request.Timeout = _timeout;
                if (request is HttpWebRequest)
                {
                    ((HttpWebRequest)request).ReadWriteTimeout = _timeout;
                }
            }
            return request;
        }
    }
}
