// Stand-in for the host's client of the instance metadata service. The service's base address
// comes from the environment variable INSTANCE_METADATA_URL (http:// or file://).
using System;
using System.IO;
using System.Net;

namespace InstanceMetaDataMgr
{
    public class InstanceMetaDataHndlr
    {
        private const string BaseUrlVariable = "INSTANCE_METADATA_URL";

        /// <summary>Fetches the base address plus path once. The flag is the host's; this stand-in has no use for it.</summary>
        public string GetMetaData(string path, bool flag)
        {
            return GetMetaData(path, flag, 1, 100000);
        }

        /// <summary>Fetches the base address plus path, up to tries times; throws when every try fails.</summary>
        public string GetMetaData(string path, bool flag, int tries, int timeoutMs)
        {
            string baseUrl = Environment.GetEnvironmentVariable(BaseUrlVariable);
            if (String.IsNullOrEmpty(baseUrl))
            {
                throw new InvalidOperationException(BaseUrlVariable + " is not set");
            }

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    WebRequest request = WebRequest.Create(baseUrl + path);
                    request.Timeout = timeoutMs;
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception) when (attempt < tries)
                {
                }
            }
        }
    }
}
