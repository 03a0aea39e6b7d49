/*
 * Drives EcoApi against a local container service and checks two things. It checks how EcoApi
 * chooses between logging in, refreshing the token and reusing a saved one, counted by
 * Service.Logins and Service.Refreshes. It also checks how failures reach the caller's error
 * string and the front's messages. Each test starts with both tokens cleared.
 */
using System;
using System.Text;
using Xunit;

namespace iikoConnectorForSymelin.Tests
{
    public class EcoApiTests : Harness
    {
        /// <summary>
        /// Builds a three-part token whose payload holds only exp, the Unix seconds of expires;
        /// with DateTime.UtcNow the offset is zero, so AddMinutes(-1) gives an exp 60 seconds in
        /// the past.
        /// </summary>
        private static string Jwt(DateTime expires) =>
            Base64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Base64("{\"exp\":" + new DateTimeOffset(expires).ToUnixTimeSeconds() + "}") + "." + Base64("not signed by the service");

        /// <summary>
        /// Base64url without padding, as token parts use: "=" is trimmed and "+" and "/" become "-"
        /// and "_".
        /// </summary>
        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public void NoTokenGivesLogin()
        {
            var types = EcoApi.GetTareType(out var error);

            Assert.Null(error);
            Assert.Equal(new[] { "cup", "box" }, types.tare_types.ConvertAll(t => t.code));
            Assert.Equal((1, 0), (Service.Logins, Service.Refreshes));
        }

        [Fact]
        public void ExpiredAccessTokenWithRefreshTokenGivesRefresh()
        {
            EcoApi.GetTareType(out _);
            // The login in the first call saved a refresh token, so only the access token is
            // swapped for an expired one.
            SetTokens(Jwt(DateTime.UtcNow.AddMinutes(-1)), Setting("token_refresh"));

            EcoApi.GetTareType(out var error);

            Assert.Null(error);
            Assert.Equal((1, 1), (Service.Logins, Service.Refreshes));
        }

        [Fact]
        public void RefusedRefreshFallsBackToLogin()
        {
            SetTokens("", Jwt(DateTime.UtcNow.AddDays(1)));

            EcoApi.GetTareType(out var error);

            Assert.Null(error);
            // The refused refresh leaves Refreshes at 0, and a single login follows it.
            Assert.Equal((1, 0), (Service.Logins, Service.Refreshes));
        }

        [Fact]
        public void ErrorBodiesBecomeTheError()
        {
            // A live-looking token the service never issued: refused with a JSON body.
            SetTokens(Jwt(DateTime.UtcNow.AddDays(1)), "");
            Assert.Null(EcoApi.GetTareType(out var error));
            Assert.Equal("Токен доступа недействителен или просрочен", error);

            // An empty search is refused with a plain-text body, which is passed whole.
            SetTokens("", "");
            var args = new object[] { "", null };
            // GetTare is not public, so it is called by reflection, and Invoke writes its out
            // argument back into args[1].
            Assert.Null(CallInternal(typeof(EcoApi), "GetTare", args));
            Assert.Equal("Bad request: search is required", args[1]);
            Assert.Empty(Front.Messages);
        }

        [Fact]
        public void ServiceThatDoesNotAnswerSetsErrorAndTellsTheFront()
        {
            EcoApi.GetTareType(out _);
            Service.Dispose();

            Assert.Null(EcoApi.GetTareType(out var error));

            Assert.NotEmpty(error);
            Assert.Equal(new[] { "error: Symelin: Ошибка сервера: " + error }, Front.Messages);
        }
    }
}
