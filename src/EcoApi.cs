/*
 * Talks to a remote tare and coupon service over HTTP with JSON, authenticating each call with a
 * JWT kept in the application settings. Lookups and sales go through GET and POST, which build the
 * URL from the configured server address, attach the bearer token and turn any failure into an
 * error string with a null result instead of throwing. The Token property obtains a token on
 * demand: it first tries the stored refresh token and falls back to a login with the terminal
 * credentials, saving both tokens back to settings. Token requests are sent without authorization,
 * so obtaining a token never re-enters Token.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;

namespace iikoConnectorForSymelin
{
    public class EcoApi
    {
        /// <summary>
        /// Read on every authorized request, so an expired or unreadable access token is replaced
        /// before the header is built. If obtaining a token fails, the settings are left unchanged
        /// and whatever they hold is returned.
        /// </summary>
        private static string Token {
            get
            {
                if (string.IsNullOrEmpty(Properties.Settings.Default.token_access) || !IsValid(Properties.Settings.Default.token_access))
                {
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.token_refresh))
                        RefreshToken();
                    else
                        InitToken();
                }

                return Properties.Settings.Default.token_access;
            }
        }

        /// <summary>
        /// Returns null whenever error is set, so callers must check error before using the result.
        /// </summary>
        public static TareTypeResponse GetTareType(out string error)
        {
            var response = GET("/v1/get-tare-type", out error);
            if (!string.IsNullOrEmpty(error))
                return null;
            return JsonConvert.DeserializeObject<TareTypeResponse>(response);
        }

        /// <summary>
        /// Sends request as JSON with the given HTTP method and returns the raw response text; on
        /// failure it returns null and sets error. With auth false no token is attached and neither
        /// the body nor the response is logged, which keeps the credential bodies of token requests
        /// out of the log and lets Token call here without recursion.
        /// </summary>
        private static string POST(object request, string path, out string error, string method = "POST", bool auth = true)
        {
            try
            {
                // Null properties are omitted from the body, so unset fields of a sent object are
                // not transmitted at all.
                var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings()
                    {NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented});
                var url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                var wc = new WebClient();
                wc.Headers.Add("Content-Type", "application/json");
                wc.Encoding = Encoding.UTF8;
                if (auth)
                    wc.Headers.Add("Authorization", "Bearer JWT " + Token);
                Resto.Front.Api.PluginContext.Log.Info(url);
                if (auth)
                    Resto.Front.Api.PluginContext.Log.Info(json);
                var response = wc.UploadString(url, method, json);
                if (auth)
                    Resto.Front.Api.PluginContext.Log.Info(response);
                error = null;
                return response;
            }
            catch (WebException ex)
            {
                // The server's error body, when there is one, becomes the error text and no till
                // message is shown; only transport failures without a response reach the operator.
                // Closing the error body's stream releases the response and its connection.
                using (var stream = ex.Response?.GetResponseStream())
                if (stream != null)
                {
                    var result = new StreamReader(stream).ReadToEnd();
                    Resto.Front.Api.PluginContext.Log.Info(result);
                    error = result;
                    return null;
                }

                error = ex.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, SymelinPugin.PluginName);
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
            catch (Exception ex)
            {
                // Other failures, such as serialization errors, are only logged and returned as
                // error; the operator sees no message.
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
                return null;
            }
        }
        
        /// <summary>
        /// Always authorized; when the server refuses a request, its body, or that body's
        /// help_message field when the body is a JSON object, becomes error.
        /// </summary>
        private static string GET(string path, out string error)
        {
            try
            {
                var url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                var wc = new WebClient();
                wc.Headers.Add("Content-Type", "application/json");
                wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add("Authorization", "Bearer JWT " + Token);
                Resto.Front.Api.PluginContext.Log.Info(url);
                var response = wc.DownloadString(url);
                Resto.Front.Api.PluginContext.Log.Info(response);
                error = null;
                return response;
            }
            catch (WebException ex)
            {
                // Closing the error body's stream releases the response and its connection.
                using (var stream = ex.Response?.GetResponseStream())
                if (stream != null)
                {
                    var result = new StreamReader(stream).ReadToEnd();
                    Resto.Front.Api.PluginContext.Log.Info(result);
                    // A body of {"help_message":"Not found"} yields the error Not found; a JSON
                    // object without that field, or a body not starting with a brace, is used
                    // verbatim.
                    if(result.StartsWith("{"))
                    {
                        error = JsonConvert.DeserializeObject<JObject>(result).GetValue("help_message")?.ToString() ?? result;
                        PluginContext.Log.Info(error);
                    }
                    else
                        error = result;
                    return null;
                }

                error = ex.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + ex.Message, SymelinPugin.PluginName);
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

        /// <summary>
        /// Sends the stored refresh token as the password to the same endpoint a login uses. A
        /// failed request or a reply without an access token falls back to a full login through
        /// InitToken.
        /// </summary>
        private static void RefreshToken()
        {
            var response = POST(new
            {
                password = Properties.Settings.Default.token_refresh,
            }, "/v1/token/obtain", out var error, auth: false);
            if (string.IsNullOrEmpty(error))
            {
                var result = JsonConvert.DeserializeObject<InitResponse>(response);
                if (!string.IsNullOrEmpty(result?.token_access))
                {
                    // Both tokens are replaced together and persisted, so later runs start from
                    // them.
                    Properties.Settings.Default.token_access = result.token_access;
                    Properties.Settings.Default.token_refresh = result.token_refresh;
                    Properties.Settings.Default.Save();
                }
                else
                {
                    InitToken();
                    return;
                }
            }
            else
                InitToken();
        }

        /// <summary>
        /// Logs in with the configured terminal identifier and password. On error the stored tokens
        /// stay as they were.
        /// </summary>
        private static void InitToken()
        {
            var response = POST(new
            {
                email = Properties.Settings.Default.terminal_identifier,
                password = Properties.Settings.Default.password,
            }, "/v1/token/obtain", out var error, auth: false);
            if (string.IsNullOrEmpty(error))
            {
                var result = JsonConvert.DeserializeObject<InitResponse>(response);
                Properties.Settings.Default.token_access = result.token_access;
                Properties.Settings.Default.token_refresh = result.token_refresh;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Only decodes the token and checks its expiry; the signature is not verified. A value
        /// that is not a well-formed JWT counts as invalid, and a token without an expiry claim has
        /// a ValidTo of DateTime.MinValue, so it is invalid too. A token expiring at 10:00 UTC is
        /// valid at 09:59 and invalid from 10:00 on.
        /// </summary>
        private static bool IsValid(string token)
        {
            JwtSecurityToken jwtSecurityToken;
            try
            {
                jwtSecurityToken = new JwtSecurityToken(token);
            }
            catch(Exception)
            {
                return false;
            }

            return jwtSecurityToken.ValidTo > DateTime.UtcNow;
        }

        internal static TareResponse GetTare(string search_string, out string error)
        {
            // The search text is URL-encoded, so characters such as & or spaces stay in the value.
            var result = GET("/v1/tare?search=" + Uri.EscapeDataString(search_string), out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<TareResponse>(result);
        }

        /// <summary>
        /// Same contract as GetTare: null with error set, otherwise the parsed coupon.
        /// </summary>
        internal static CouponResponse CheckCoupon(string coupon_code, out string error)
        {
            var result = GET("/v1/coupon?search=" + Uri.EscapeDataString(coupon_code), out error);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<CouponResponse>(result);
        }

        /// <summary>
        /// A sale the server refuses or that does not reach it sets error, so callers can tell a
        /// failed sale from a recorded one.
        /// </summary>
        internal static void SellForMoney(TareData item, out string error)
        {
            POST(item, "/v1/tare/sell-for-money", out error);
        }

        /// <summary>
        /// The server's reply is discarded; only error tells whether the sale went through.
        /// </summary>
        internal static void SellForCoupon(TareData item, out string error)
        {
            POST(item, "/v1/tare/sell-for-coupon", out error);
        }

        /// <summary>
        /// Reports a returned container by its search string alone. ReturnTareUser sends the same
        /// field together with a phone number to a separate endpoint.
        /// </summary>
        internal static void ReturnTare(string search_string, out string error)
        {
            POST(new
            {
                box_search_string = search_string,
            }, "/v1/tare/get-back-anonymous", out error);
        }

        /// <summary>
        /// The phone number is passed through as given, with no formatting or check here.
        /// </summary>
        internal static void ReturnTareUser(string search_string, string phoneNumber, out string error)
        {
            POST(new
            {
                box_search_string = search_string,
                phone = phoneNumber,
            }, "/v1/tare/get-back-by-phone", out error);
        }
    }
}
