/*
 * Talks to the LANRODEX server over HTTP with JSON bodies. GetClientInfo sends a GET to
 * GetMediaInfo with the configured POS id and the card number, while Transaction and Refund POST a
 * Transaction object to the Transaction and Rollback endpoints. Both transports build the URI from
 * the configured server address, log the request and the response text, and return either the
 * response body or null. Errors come back through the error out-parameter, and each public method
 * deserializes only when that string is null or empty.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.BravaTro.Properties;

namespace Resto.Front.Api.BravaTro {

    public static class LANRODEX
    {
        /// <summary>
        /// Returns null when the request failed, with the error already set. The card value goes
        /// into the query string as given, without escaping.
        /// </summary>
        public static BalanceResponse GetClientInfo(string card, out string error)
        {
            string json = GET($"GetMediaInfo?PosId={Settings.Default.pos_id}&MediaNum={card}", out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<BalanceResponse>(json);
        }

        /// <summary>
        /// Posts the request to the Transaction endpoint and deserializes the reply the same way
        /// GetClientInfo does.
        /// </summary>
        public static TransactionResponse Transaction(Transaction request, out string error)
        {
            string json = POST(request, "Transaction", out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<TransactionResponse>(json);
        }

        /// <summary>
        /// Uses the same body shape as Transaction, but posts to the Rollback endpoint.
        /// </summary>
        internal static TransactionResponse Refund(Transaction request, out string error)
        {
            string json = POST(request, "Rollback", out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<TransactionResponse>(json);
        }

        private static string GET(string path, out string error)
        {
            try
            {
                var uri = Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                var client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;

                PluginContext.Log.Info(uri);
                var text = client.DownloadString(uri);
                PluginContext.Log.Info(text);

                // A null error marks success, and callers test it with IsNullOrEmpty.
                error = null;
                return text;
            }
            catch (WebException ex)
            {
                // The response is disposed with its stream and reader. Its text is logged at Info
                // level rather than Error.
                using var response = ex.Response;
                var resp = response?.GetResponseStream();
                // A response stream exists when the server answered with an error status. Its body
                // becomes the error text and reaches the caller, with no UI notification.
                if (resp != null)
                {
                    using var reader = new StreamReader(resp);
                    var text = reader.ReadToEnd();
                    PluginContext.Log.Info(text);
                    error = text;
                    return null;
                }
                // With no server response, such as a failed connection, the exception message is
                // shown as a front error notification and logged at Error level.
                error = ex.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, BravaTro.PluginName);
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
            catch (Exception ex)
            {
                // Other failures, such as a malformed URI, are only logged and returned as the
                // message, with no notification.
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }

        private static string POST(object request, string path, out string error)
        {
            try
            {
                // Null properties are left out of the body, and indentation keeps the logged JSON
                // readable.
                var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented });
                var uri = Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                var client = new WebClient();
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;

                PluginContext.Log.Info(uri);
                PluginContext.Log.Info(json);

                // Sends the JSON body with the Content-Type header and UTF-8 encoding set above.
                var text = client.UploadString(uri, "POST", json);
                PluginContext.Log.Info(text);

                error = null;
                return text;
            }
            catch (WebException ex)
            {
                // The error handling mirrors GET: the server's error body is returned if present,
                // otherwise the message is notified and logged.
                using var response = ex.Response;
                var resp = response?.GetResponseStream();
                if (resp != null)
                {
                    using var reader = new StreamReader(resp);
                    var text = reader.ReadToEnd();
                    PluginContext.Log.Info(text);
                    error = text;
                    return null;
                }
                error = ex.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, BravaTro.PluginName);
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }
    }

}
