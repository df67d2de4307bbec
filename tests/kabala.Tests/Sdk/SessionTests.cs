/*
 * Runs the sign-in lifecycle against the fixture's server. A correct password gives a session
 * whose user id is u1 and whose test call succeeds, and a wrong password throws. A session that
 * was destroyed, or that carries a wrong secret, is refused with a specific error message. Each
 * test installs its own session through fx.Use, because the SDK keeps one static session.
 */
using System;
using kabala.sdk;
using Xunit;

namespace kabala.Tests.Sdk
{
    /// <summary>Sign-in, sign-out and the signature check, through KabalaLogin and KabalaSession as LoginControl and Tray call them.</summary>
    [Collection("sdk")]
    public class SessionTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;

        public SessionTests(ServerFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void LoginGivesAWorkingSession()
        {
            fx.Use(fx.Login("admin", "admin123"));

            Assert.Equal("u1", KabalaSession.getAccesskeyUserId());
            // testSession throws when a call is refused, so returning normally is the check.
            KabalaSession.testSession();
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            Exception e = Assert.Throws<Exception>(() => fx.Login("admin", "nope"));
            Assert.Contains("wrong user or password", e.Message);
        }

        [Fact]
        public void CallAfterLogoutIsRefused()
        {
            fx.Use(fx.Login("admin", "admin123"));
            // Drops the session installed just before it, so the next call's access key is unknown
            // to the server.
            KabalaSession.destory();

            Exception e = Assert.ThrowsAny<Exception>(() => KabalaSession.testSession());
            Assert.Contains("ERR_ACCESS_REFUSED unknown access key", e.Message);
        }

        [Fact]
        public void RequestWithBadSignatureIsRefused()
        {
            Session session = fx.Login("admin", "admin123");
            // Only the secret changes, so the access key is still known and the request fails on
            // its signature instead.
            session.accesskey.accesskeysecret = "not-the-secret";
            fx.Use(session);

            Exception e = Assert.ThrowsAny<Exception>(() => KabalaSession.testSession());
            Assert.Contains("ERR_ACCESS_REFUSED bad signature", e.Message);
        }
    }
}
