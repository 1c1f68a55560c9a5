/*
 * Covers owner set-up, password reset and account replacement that depend on codes sent by mail,
 * with MailSink as a local receiver whose CodeFor reads back a code sent to an address. Each flow
 * asks for a token with one request, then completes it with that token, the mailed code and a
 * repeated password. Sign-in replies before and after show which password is in force. The
 * replacement test disposes the host and starts another on the same DataDir to show the change
 * holds on the next start.
 */
using System.Collections.Generic;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    public class RecoveryTests
    {
        /// <summary>Saves outgoing-mail settings that point at the mail sink (allowed before set-up).</summary>
        static void UseMailSink(TestService host)
        {
            MailSink.Start();
            var saved = host.Post(Messages.ER(), D(Messages.ES(), Messages.Cz(), Messages.oL(), "127.0.0.1", Messages.ol(), "camera@example.test", Messages.cU(), "sender", Messages.aA(), "mail-pass", Messages.oM(), MailSink.Port));
            Assert.Equal(true, ((Dictionary<string, object>)saved.Json["email"])["configured"]);
        }

        [Fact]
        public void PasswordIsResetByMailedCode()
        {
            using (var host = new TestService())
            {
                UseMailSink(host);
                const string owner = "owner-reset@example.test";
                Assert.Equal(false, host.Post(Messages.Eq(), D()).Json["adminConfigured"]);
                var setupToken = (string)host.Post(Messages.Eu(), D(Messages.Et(), owner, Messages.EU(), Messages.ET())).Json["token"];
                // The reset further on passes an extra 1 to CodeFor, as this address has by then
                // been sent a second code.
                var setup = host.Post(Messages.jV(), D(Messages.Et(), owner, Messages.Ez(), setupToken, Messages.Do(), MailSink.CodeFor(owner), Messages.aA(), "owner-pass-1", Messages.Ey(), "owner-pass-1"));
                Assert.Equal(200, setup.Status);
                Assert.Equal(true, host.Post(Messages.Eq(), D()).Json["adminConfigured"]);

                var resetToken = (string)host.Post(Messages.Eu(), D(Messages.Et(), owner, Messages.EU(), Messages.EW())).Json["token"];
                var reset = host.Post(Messages.EY(), D(Messages.Et(), owner, Messages.Ez(), resetToken, Messages.Do(), MailSink.CodeFor(owner, 1), Messages.aA(), "owner-pass-2", Messages.Ey(), "owner-pass-2"));
                Assert.True(reset.Status == 200, reset.Body);
                // After the reset the first password gets 400 and the second gets 200.
                Assert.Equal(400, host.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "owner-pass-1")).Status);
                Assert.Equal(200, host.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "owner-pass-2")).Status);
            }
        }

        [Fact]
        public void WrongCodeIsRefusedAndTheFifthEndsTheChallenge()
        {
            using (var host = new TestService())
            {
                UseMailSink(host);
                const string owner = "owner-tries@example.test";
                var token = (string)host.Post(Messages.Eu(), D(Messages.Et(), owner, Messages.EU(), Messages.ET())).Json["token"];
                var code = MailSink.CodeFor(owner);
                // The wrong code is 000000 unless the real one is 000000, in which case it is
                // 111111, so it never matches by chance.
                var wrong = code == "000000" ? "111111" : "000000";
                // Each of the five wrong codes gets Messages.oN(). The real code afterwards gets
                // the same message, so the challenge no longer accepts anything.
                for (int i = 0; i < 5; i++)
                    Assert.Equal(Messages.oN(), host.Post(Messages.jV(), D(Messages.Et(), owner, Messages.Ez(), token, Messages.Do(), wrong, Messages.aA(), "owner-pass-1", Messages.Ey(), "owner-pass-1")).Message);
                Assert.Equal(Messages.oN(), host.Post(Messages.jV(), D(Messages.Et(), owner, Messages.Ez(), token, Messages.Do(), code, Messages.aA(), "owner-pass-1", Messages.Ey(), "owner-pass-1")).Message);
                // The status probe still reports setup, so no owner was created.
                Assert.Equal(true, host.Send("GET", Messages.jj()).Json["setup"]);
            }
        }

        [Fact]
        public void EmailRegistrationReplacesTheAccountsOnTheNextStart()
        {
            using (var host = new TestService())
            {
                UseMailSink(host);
                host.SetUpAdmin("owner-pass-1");
                const string address = "owner-new@example.test";
                var token = (string)host.Post(Messages.eF(), D(Messages.Et(), address)).Json["token"];
                // The Messages.aC() pair set to true asks for replacement, and the reply confirms
                // it. A following request to Messages.Hn() answers with Messages.jr().
                var done = host.Post(Messages.jR(), D(Messages.Et(), address, Messages.Ez(), token, Messages.Do(), MailSink.CodeFor(address), Messages.aC(), true, Messages.aA(), "owner-pass-2", Messages.Ey(), "owner-pass-2"));
                Assert.Equal(true, done.Json["accountReplacement"]);
                Assert.Equal(Messages.jr(), host.Post(Messages.Hn(), D()).Message);
                // The host is disposed here so the second start can open the same data folder; the
                // using block disposes it again at its end.
                host.Dispose();
                using (var again = new TestService(dataDir: host.DataDir))
                {
                    // On the new start the old password fails and the new one works. The same
                    // address is offered replacement again, and a completion without token or code
                    // gets Messages.ee().
                    Assert.Equal(400, again.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "owner-pass-1")).Status);
                    Assert.Equal(200, again.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "owner-pass-2")).Status);
                    Assert.Equal(true, again.Post(Messages.eF(), D(Messages.Et(), address)).Json["accountReplacement"]);
                    Assert.Equal(Messages.ee(), again.Post(Messages.jR(), D(Messages.Et(), address)).Message);
                }
            }
        }
    }
}
