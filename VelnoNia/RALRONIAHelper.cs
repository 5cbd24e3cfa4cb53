/*
 * Collects shared request settings (timeouts, content types, error text to match, and a size limit
 * kept as a string) plus a helper that reads a stream to its end into a byte array.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace VelnoNia
{
    public class RALRONIAHelper
    {
        public static readonly string READ_WRITE_DATA_LIMIT_BYTES = "32000000";
        public static readonly int HTTP_REQUEST_TIMEOUT = 300000;
        public static readonly String HTTP_REQUEST_CONTENTTYPE_JSON = "application/json";
        public static readonly String HTTP_REQUEST_CONTENTTYPE_STREAM = "application/octet-stream";
        public static readonly int TASK_POLL_TIMEOUT_SECONDS = 300;
        public static readonly string INVALID_CREDENTIALS_401 = "401";
        public static readonly string UNABLE_TO_RESOLVE_HOST = "The remote name could not be resolved";
        public static readonly string UNABLE_TO_CONNECT_HOST = "Unable to connect to the remote server";
        public static readonly bool CONNECTION_KEEP_ALIVE = true;
        public static readonly int STREAM_READ_WRITE_TIMEOUT = 300000;
        
        public static readonly double SESSION_AND_CACHED_SESSION_EXPIRATION_TIME_DIFFERENCE = -1.0;

        public static readonly string INSIGHTS_API_URL = @"https://insights.welrotra.com/api/welrotra/insights/v1/metrics/table";
        /// <summary>
        /// Copies in 16 KB chunks until Read returns 0, so a stream that blocks or never ends keeps
        /// this call waiting. The input stream is left open, and an empty stream gives an empty
        /// array.
        /// </summary>
        public static byte[] ReadFully(System.IO.Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
