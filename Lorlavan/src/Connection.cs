/*
 * A WebClient whose requests never follow redirects and wait up to 900000 ms, fifteen minutes, for
 * responses and reads.
 */
using System;
using System.Net;
sealed class Connection : WebClient {
    protected override WebRequest GetWebRequest(Uri address) {
        var request = (HttpWebRequest)base.GetWebRequest(address);
        request.AllowAutoRedirect = false;
        request.Timeout = 900000;
        request.ReadWriteTimeout = 900000;
        return request;
    }
}
