/*
 * Fetches and posts byte payloads over HTTP. UriTransport's own get and post return null, and
 * HttpTransport overrides both using HttpWebRequest, with a proxy when an address is given. Both
 * methods treat a response from a URI other than the one requested as a not-found WebException.
 * They read the whole body into a byte array trimmed to its real size. A SocketException found as
 * the inner exception is thrown in place of its wrapper.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;

namespace BridaVia.Transport
{
    public class UriTransport
    {
        public virtual byte[] get(String uri, String acceptedContent, String expectedContent)
        {
            return null;
        }

        public virtual byte[] post(String uri, byte[] data, String contentType, String expectedContent)
        {
            return null;
        }
    }

    public class HttpTransport : UriTransport
    {
        private System.Net.WebProxy proxy;

        /// <summary>
        /// A null or empty proxy address leaves proxy null, so requests set Proxy to null and go
        /// direct. Credentials are added only when a user name is given.
        /// </summary>
        public HttpTransport(string proxyAddress, int proxyPort, string userName, string userPassword)
        {
            // setup the proxy if need
            if (proxyAddress != null && proxyAddress != String.Empty)
            {
                proxy = new WebProxy(proxyAddress, proxyPort);
                if (userName != null && userName != string.Empty)
                    proxy.Credentials = new NetworkCredential(userName, userPassword);
            }
        }

        private ManualResetEvent allDone = new ManualResetEvent(false);

        public override byte[] get(String uriSrc, String acceptedContent, String expectedContent)
        {
            Uri uri = new Uri(uriSrc);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);

            // With a proxy, the request's service point turns off the Expect: 100-continue
            // handshake.
            if (proxy != null)
            {
                // http://www.ietf.org/rfc/rfc2068.txt
                req.ServicePoint.Expect100Continue = false;
            }

            if (acceptedContent != null)
            {
                req.Accept = acceptedContent;  // "application/pkix-cert,application/pkix-crl";
            }

            try {
                req.Proxy = proxy;

                // Accept falls back to expectedContent only when acceptedContent is null.
                if (acceptedContent == null)
                    req.Accept = expectedContent;  // null or "application/pkix-cert,application/pkix-crl,application/ocsp-response"

                WebResponse resp = req.GetResponse();
                // A redirect makes ResponseUri differ from the request URI. That case is reported
                // as not found instead of returning the other resource's content.
                if (!uri.Equals(resp.ResponseUri))
                {
                    throw new WebException("Удаленный сервер возвратил ошибку: (404) Не найден.", WebExceptionStatus.CacheEntryNotFound);
                }

                Stream rs = resp.GetResponseStream();

                int offset = 0;
                int asw = 0;

                // A known length between 1 byte and 512 MiB sizes the buffer exactly, and the loop
                // ends once that many bytes arrive. Otherwise asw stays 0 and the buffer grows on
                // demand.
                if (resp.ContentLength > 0 && resp.ContentLength < 0x20000000)
                    asw = (int)resp.ContentLength;

                byte[] respBuf = new byte[asw];

                int r;
                do
                {
                    // Reallocate response buffer
                    if (asw == 0 && respBuf.Length - offset < 16384)  // Если не знаем длину и в остатке в буфере меньше 16 Кб, удлинняем буфер.
                    {
                        // With an unknown length the buffer grows by 256 KiB whenever less than 16
                        // KiB is free, so after 250000 bytes it becomes 512144 bytes long.
                        Array.Resize<byte>(ref respBuf, offset + 262144);
                    }

                    r = rs.Read(respBuf, offset, respBuf.Length - offset); // read from stream to byte array
                    offset += r;

                } while (r != 0 && offset != asw);

                rs.Close();
                resp.Close();

                // Trims to the bytes actually read, which also shortens a known-length buffer if
                // the stream ended early.
                Array.Resize<byte>(ref respBuf, offset);

                return respBuf;
            }
            catch (Exception e)
            {
                // Unwraps a socket failure so callers catch the SocketException itself; any other
                // error is rethrown unchanged.
                if (e.InnerException != null && e.InnerException is System.Net.Sockets.SocketException)
                {
                    throw e.InnerException;
                }
                else
                    throw;
            }
        }

        public override byte[] post(String uriSrc, byte[] data, String contentType, String expectedContent)
        {
            byte[] postBytes = data;

            Uri uri = new Uri(uriSrc);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);

            if (proxy != null)
            {
                // http://www.ietf.org/rfc/rfc2068.txt
                req.ServicePoint.Expect100Continue = false;
            }

            if (contentType != null)
            {
                req.ContentType = contentType;  // "application/ocsp-request";
            }
            req.Method = "POST";
            // Content-Length comes from the body size and is set before the request stream is
            // opened.
            req.ContentLength = postBytes.Length;

            try {
                req.Proxy = this.proxy;
                // A two-minute timeout is set for POST only; get keeps the default.
                req.Timeout = 120000;

                req.Accept = expectedContent;  // "application/ocsp-response";

                Stream requestStream = req.GetRequestStream();
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();

                WebResponse resp = req.GetResponse();
                if (!uri.Equals(resp.ResponseUri))
                {
                    throw new WebException("Удаленный сервер возвратил ошибку: (404) Не найден.", WebExceptionStatus.CacheEntryNotFound);
                }

                Stream rs = resp.GetResponseStream();

                int offset = 0;
                byte[] respBuf = new byte[0];

                while (true)
                {
                    // Reallocate response buffer
                    if (respBuf.Length - offset < 8192)
                    {
                        // The body is read until Read returns 0. The buffer starts empty and grows
                        // by 128 KiB whenever less than 8 KiB is free, then is trimmed to the
                        // bytes read.
                        Array.Resize<byte>(ref respBuf, offset + 131072);
                    }

                    int r = rs.Read(respBuf, offset, respBuf.Length - offset); // read from stream to byte array
                    if (r == 0)
                        break;

                    offset += r;
                }

                rs.Close();
                resp.Close();

                Array.Resize<byte>(ref respBuf, offset);

                return respBuf;
            }
            catch (Exception e)
            {
                if (e.InnerException != null && e.InnerException is System.Net.Sockets.SocketException)
                {
                    throw e.InnerException;
                }
                else
                    throw;
            }
        }
    }
}
