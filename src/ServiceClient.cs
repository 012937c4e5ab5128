/*
 * Wraps the data-set HTTPS service. Each public method sends one request relative to a base
 * address built from Settings, and JSON replies are mapped onto the nested data classes with
 * DataContractJsonSerializer. The constructor sets up one HttpClient, and every call shares its
 * default headers, base address and timeout. SetExposureTime, GetNew, Delete, UpdateLabels and
 * UpdateMetadata first call SetAuthentication, which rewrites the shared Authorization header, so
 * later calls on the same client send it as well. A server certificate is accepted only when its
 * direct issuer matches a pinned thumbprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Security.Cryptography;
using System.Drawing;
using System.Globalization;
using System.Web;

namespace DNN3DSelect
{
    public class ServiceClient
    {
        /// <summary>
        /// Field names must equal the JSON keys, because types without data-contract attributes are
        /// mapped by public member name; a renamed field is simply left at its default when
        /// parsing.
        /// </summary>
        public class Label
        {
            public uint id;
            public string caption;
            public double x, y,   z;
            public double width, height, depth;
            public double vin_ax, vin_ay;
            public double vout_ax, vout_ay;
        }

        public class Filter
        {
            public string name;
            public string type;
            public string[] values;
        }

        public class CameraFOV
        {
            public double horizontal, vertical;
        }

        public class CameraPos
        {
            public double x, y, z;
            public double angle_x, angle_y;
        }

        public class Metadata
        {
            public string data_set_type;
            public string camera_sensor;
            public string lidar_type;
            public string wind;
            public string fog;
            public string precipitation;
            public string time_of_day;
            public string orchard_type;
            public string fruit_type;
            public string fruit_color;
            public int sensors_set;
            public double camera_focal_length;
            public CameraPos camera_pos;
            public CameraFOV camera_fov;
        }

        public class DoubleValue
        {
            public double value;
        }

        public class Entry
        {
            public uint entry_id;
            public Metadata metadata;
            public Label[] labels;
            public uint images;
            public uint point_clouds;
        }

        /// <summary>
        /// Both objects belong to this instance: the constructor disposes them if setup fails, and
        /// the finalizer disposes them otherwise.
        /// </summary>
        private HttpClientHandler httpClientHandler = null;
        protected HttpClient httpClient = null;

        private ProductInfo productInfo = ProductInfo.Instance;

        public ServiceClient()
        {
            httpClientHandler = new HttpClientHandler();
            // Each nested catch disposes what was already created and rethrows, so a bad
            // ServiceAddress that makes the Uri constructor throw leaves no open handler or client
            // behind.
            try
            {
                httpClientHandler.ServerCertificateCustomValidationCallback = ServerCertificateCustomValidation;
                httpClient = new HttpClient(httpClientHandler);
                try
                {
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    // The trailing slash makes relative paths such as data_set/filters append to
                    // the base instead of replacing its last segment; the address is read only
                    // here, so a later ServiceAddress change needs a new client.
                    httpClient.BaseAddress = new Uri("https://" + Settings.Instance.ServiceAddress + "/");
                    // Spaces become dashes because a User-Agent product token cannot contain them,
                    // giving the Name/Version form.
                    httpClient.DefaultRequestHeaders.Add("User-Agent", productInfo.ProductName.Replace(' ', '-') + "/" + productInfo.Version);
                    // Requests slower than 10 seconds are cancelled and surface as an exception
                    // from the awaiting call.
                    httpClient.Timeout = new TimeSpan(0, 0, 10);
                }
                catch
                {
                    httpClient.Dispose();
                    throw;
                }
            }
            catch
            {
                httpClientHandler.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The class has no Dispose, so after successful construction this is the only place where
        /// the handler and client are released, on the finalizer thread.
        /// </summary>
        ~ServiceClient()
        {
            httpClient.Dispose();
            httpClientHandler.Dispose();
        }

        private void SetAuthentication()
        {
            // Removing first matters because DefaultRequestHeaders.Add appends a further value
            // instead of replacing the old one; with no password configured, the header stays
            // removed and the request carries no credentials.
            httpClient.DefaultRequestHeaders.Remove("Authorization");

            string passwd_text = Settings.Instance.SuperuserPassword;
            if (passwd_text != null)
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    // The server gets not the password but the lowercase hex of its SHA-256
                    // digest: 32 bytes become 64 characters, each formatted with x2, so 0x0A gives
                    // 0a.
                    byte[] passwd_hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(passwd_text));
                    StringBuilder builder = new StringBuilder();
                    for (int i = 0; i < passwd_hash.Length; i++)
                    {
                        builder.Append(passwd_hash[i].ToString("x2"));
                    }
                    // Basic scheme: the user name and the hex digest are joined by a colon, then
                    // the UTF-8 bytes are Base64-encoded.
                    httpClient.DefaultRequestHeaders.Add("Authorization",
                        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("dnn_superuser:" + builder.ToString())));
                }
            }
        }

        private static bool ServerCertificateCustomValidation(HttpRequestMessage requestMessage,
            X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslErrors)
        {
            // Host-name and missing-certificate problems are rejected outright; the
            // RemoteCertificateChainErrors flag on its own is not, since chain problems are judged
            // from the chain statuses below.
            if ((sslErrors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                return false;
            }
            // Element 0 is the server certificate and element 1 its issuer, so the server
            // certificate must be signed directly by the pinned CA; a self-signed certificate
            // gives a one-element chain and fails. The thumbprint comparison is exact string
            // equality, so letter case must match.
            if (certificate == null || chain == null || chain.ChainElements.Count <= 1
                || chain.ChainElements[1].Certificate.Thumbprint != Settings.Instance.RootCACertThumbprint)
            {
                return false;
            }
            // The pinned root does not need to be in the system store, every other chain error is rejected
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                if (status.Status != X509ChainStatusFlags.NoError && status.Status != X509ChainStatusFlags.UntrustedRoot)
                {
                    return false;
                }
            }
            return true;
        }

        public async Task<Filter[]> GetFilters()
        {
            DataContractJsonSerializer filtersSerializer = new DataContractJsonSerializer(typeof(Filter[]));
            // GetStreamAsync throws on a non-success status before any parsing; the JSON array is
            // mapped by member name onto Filter.
            Stream jsonStream = await httpClient.GetStreamAsync("data_set/filters").ConfigureAwait(false);

            return filtersSerializer.ReadObject(jsonStream) as Filter[];
        }

        /// <summary>
        /// Builds a query of the form name=v1;v2&amp;name2=v3, using only filters of type "str".
        /// For example, fruit_type with values [apple, pear] gives fruit_type=apple;pear. Names and
        /// values are URL-encoded, so "SOUR CHERRY" goes as SOUR%20CHERRY.
        /// </summary>
        public async Task<uint[]> Find(Filter[] filters)
        {
            string uriOptions = "";
            
            if(filters != null)
            {
                foreach(Filter filter in filters)
                {
                    // Only named filters of type str with a values array take part; other filters
                    // are skipped without error.
                    if(filter.name != null && filter.type == "str" && filter.values != null)
                    {
                        string values = "";
                        foreach(string val in filter.values)
                        {
                            // The separator is added only once values is non-empty, so empty
                            // strings vanish while nothing precedes them: ["", "a"] gives a, but
                            // ["a", ""] gives a;.
                            if(values.Length > 0)
                            {
                                values += ";";
                            }
                            values += Uri.EscapeDataString(val);
                        }
                        // A filter whose values add up to nothing contributes no name= part at
                        // all.
                        if(values.Length > 0)
                        {
                            if(uriOptions.Length > 0)
                            {
                                uriOptions += "&";
                            }
                            uriOptions += Uri.EscapeDataString(filter.name) + "=" + values;
                        }
                    }
                }
            }

            DataContractJsonSerializer foundSerializer = new DataContractJsonSerializer(typeof(uint[]));
            // With no usable filter the request is data_set/find? with an empty query; the reply
            // is parsed as an array of unsigned integers.
            Stream jsonStream = await httpClient.GetStreamAsync("data_set/find?" + uriOptions).ConfigureAwait(false);

            return foundSerializer.ReadObject(jsonStream) as uint[];
        }

        public async Task<Entry> GetLast()
        {
            DataContractJsonSerializer entrySerializer = new DataContractJsonSerializer(typeof(Entry));
            Stream jsonStream = await httpClient.GetStreamAsync("data_set/last").ConfigureAwait(false);

            return entrySerializer.ReadObject(jsonStream) as Entry;
        }

        public async Task<double> GetExposureTime()
        {
            DataContractJsonSerializer valueSerializer = new DataContractJsonSerializer(typeof(DoubleValue));
            // The body is read as an object with a single value field, the same shape that
            // SetExposureTime posts.
            Stream jsonStream = await httpClient.GetStreamAsync("settings/exposure_time").ConfigureAwait(false);
            DoubleValue doubleValue = valueSerializer.ReadObject(jsonStream) as DoubleValue;
            if(doubleValue != null)
            {
                return doubleValue.value;
            }
            throw new Exception("Failed to read current exposure time settings");
        }

        public async Task SetExposureTime(double value)
        {
            SetAuthentication();

            // Invariant culture keeps the decimal separator a dot whatever the user's locale, so
            // 12.5 is sent as {"value":12.5} and not as 12,5, which would not be valid JSON.
            string jsonString = "{\"value\":" + value.ToString(CultureInfo.InvariantCulture) + "}";
            using (HttpContent jsonContent = new StringContent(jsonString))
            {
                jsonContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                HttpResponseMessage response = await httpClient.PostAsync("settings/exposure_time", jsonContent).ConfigureAwait(false);

                // PostAsync does not throw on error statuses, so this check is the only failure
                // signal; any status other than 200, including other 2xx codes such as 204, counts
                // as failure.
                if(response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception("Received invalid server response");
                }
            }
        }

        public async Task<Entry> GetNew()
        {
            SetAuthentication();

            DataContractJsonSerializer entrySerializer = new DataContractJsonSerializer(typeof(Entry));
            // Unlike Get and GetLast, this GET goes out with credentials; its reply is parsed as a
            // full Entry in the same way.
            Stream jsonStream = await httpClient.GetStreamAsync("data_set/new").ConfigureAwait(false);

            return entrySerializer.ReadObject(jsonStream) as Entry;
        }

        public async Task<Entry> Get(uint id)
        {
            DataContractJsonSerializer entrySerializer = new DataContractJsonSerializer(typeof(Entry));
            Stream jsonStream = await httpClient.GetStreamAsync("data_set/" + id.ToString()).ConfigureAwait(false);

            return entrySerializer.ReadObject(jsonStream) as Entry;
        }

        public async Task<Entry> Delete(uint id)
        {
            SetAuthentication();

            DataContractJsonSerializer entrySerializer = new DataContractJsonSerializer(typeof(Entry));
            // Deletion is requested by an authenticated GET on the /delete path, and the reply
            // body is parsed as an Entry.
            Stream jsonStream = await httpClient.GetStreamAsync("data_set/" + id.ToString() + "/delete").ConfigureAwait(false);

            return entrySerializer.ReadObject(jsonStream) as Entry;
        }

        public async Task UpdateLabels(uint id, Label[] labels)
        {
            SetAuthentication();

            // The JSON is assembled by hand: an empty labels array sends [], and each label
            // becomes one object with the Label field names as keys, separated by commas.
            string jsonString = "[";
            bool first_label = true;
            foreach(Label label in labels)
            {
                if(first_label)
                {
                    first_label = false;
                }
                else
                {
                    jsonString += ",";
                }
                // The caption goes through JavaScriptStringEncode, so an embedded double quote is
                // sent as \" and the string stays closed; numbers use invariant culture so
                // decimals are written with a dot.
                jsonString += "{\"id\":" + label.id.ToString()
                    + ",\"caption\":\"" + HttpUtility.JavaScriptStringEncode(label.caption) + "\""
                    + ",\"x\":" + label.x.ToString(CultureInfo.InvariantCulture)
                    + ",\"y\":" + label.y.ToString(CultureInfo.InvariantCulture)
                    + ",\"z\":" + label.z.ToString(CultureInfo.InvariantCulture)
                    + ",\"width\":" + label.width.ToString(CultureInfo.InvariantCulture)
                    + ",\"height\":" + label.height.ToString(CultureInfo.InvariantCulture)
                    + ",\"depth\":" + label.depth.ToString(CultureInfo.InvariantCulture)
                    + ",\"vin_ax\":" + label.vin_ax.ToString(CultureInfo.InvariantCulture)
                    + ",\"vin_ay\":" + label.vin_ay.ToString(CultureInfo.InvariantCulture)
                    + ",\"vout_ax\":" + label.vout_ax.ToString(CultureInfo.InvariantCulture)
                    + ",\"vout_ay\":" + label.vout_ay.ToString(CultureInfo.InvariantCulture) + "}";
            }
            jsonString += "]";

            using (HttpContent jsonContent = new StringContent(jsonString))
            {
                jsonContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                // Posted to data_set/<id>/labels; as in SetExposureTime, only a 200 reply counts
                // as success.
                HttpResponseMessage response = await httpClient.PostAsync("data_set/" + id.ToString() + "/labels", jsonContent).ConfigureAwait(false);

                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception("Received invalid server response");
                }
            }
        }

        public async Task UpdateMetadata(uint id, Metadata metadata)
        {
            SetAuthentication();

            // Only these eight string fields are sent, each escaped as a JSON string. Camera,
            // lidar, sensor and focal length values are not part of the update.
            string jsonString = "{\"data_set_type\":\"" + HttpUtility.JavaScriptStringEncode(metadata.data_set_type) + "\""
                + ",\"wind\":\"" + HttpUtility.JavaScriptStringEncode(metadata.wind) + "\""
                + ",\"fog\":\"" + HttpUtility.JavaScriptStringEncode(metadata.fog) + "\""
                + ",\"precipitation\":\"" + HttpUtility.JavaScriptStringEncode(metadata.precipitation) + "\""
                + ",\"time_of_day\":\"" + HttpUtility.JavaScriptStringEncode(metadata.time_of_day) + "\""
                + ",\"orchard_type\":\"" + HttpUtility.JavaScriptStringEncode(metadata.orchard_type) + "\""
                + ",\"fruit_type\":\"" + HttpUtility.JavaScriptStringEncode(metadata.fruit_type) + "\""
                + ",\"fruit_color\":\"" + HttpUtility.JavaScriptStringEncode(metadata.fruit_color) + "\"}";

            using (HttpContent jsonContent = new StringContent(jsonString))
            {
                jsonContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                // The same 200-only rule applies to the metadata post on data_set/<id>/metadata.
                HttpResponseMessage response = await httpClient.PostAsync("data_set/" + id.ToString() + "/metadata", jsonContent).ConfigureAwait(false);

                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception("Received invalid server response");
                }
            }
        }

        /// <summary>
        /// Returns a 24-bit RGB bitmap that the caller owns and must dispose; decode failures and
        /// non-success statuses surface as exceptions.
        /// </summary>
        public async Task<Bitmap> GetImage(uint id, uint image = 0, bool yolo = false)
        {
            // Path example: id 5, image 0 and yolo true request data_set/5/image/0/yolo; without
            // yolo the path ends at /0.
            byte[] imageData = await httpClient.GetByteArrayAsync("data_set/" + id.ToString() +
                "/image/" + image.ToString() +
                (yolo ? "/yolo" : "")).ConfigureAwait(false);

            // Image.FromStream needs its stream for the image's whole lifetime, so the pixels are
            // copied into new bitmaps before the using blocks close memoryStream.
            using (MemoryStream memoryStream = new MemoryStream(imageData))
            {
                using (System.Drawing.Image streamImage = System.Drawing.Image.FromStream(memoryStream))
                using (Bitmap readImage = new Bitmap(streamImage))
                {
                    // Do weird initialization to avoid Exception in System.Drawing.Image.Save Indexed images are
                    // not supported.
                    return readImage.Clone(new Rectangle(0, 0, readImage.Width, readImage.Height), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                }
            }
        }

        public async Task<byte[]> GetData(uint id, uint point_cloud = 0, bool palette = false)
        {
            // The body bytes are returned unparsed; for example id 7, point_cloud 2 and palette
            // true request data_set/7/data/2/palette.
            return await httpClient.GetByteArrayAsync("data_set/" + id.ToString() +
                "/data/" + point_cloud.ToString() + (palette ? "/palette" : "")).ConfigureAwait(false);
        }
    }
}
