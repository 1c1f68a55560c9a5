/*
 * Exercises account handling of the archive service through TestService hosts, asserting on the
 * status, message and JSON fields of each Reply. Each test builds its own host in a using block.
 * The first test also opens new hosts on the same DataDir to check what survives on disk. Cookies
 * from SetUpAdmin or a sign-in are passed back on later calls through CookieHeader or Licensed, so
 * the calls in a test rely on the order they are made in.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Resources;
using Xunit;
using static CameraArchive.Tests.Api;

namespace CameraArchive.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Casts the "users" entry to a sequence of dictionaries and picks the one whose username
        /// equals name with ordinal string ==, so case matters. It returns null when none matches
        /// and throws when several do, as SingleOrDefault does.
        /// </summary>
        static Dictionary<string, object> User(Reply reply, string name)
        {
            return ((System.Collections.IEnumerable)reply.Json["users"]).Cast<Dictionary<string, object>>().SingleOrDefault(u => (string)u["username"] == name);
        }

        [Fact]
        public void FirstAdminSignsInAndOutAtTheDesktop()
        {
            using (var host = new TestService())
            {
                // Before any admin exists, this post carries two different values, 'owner-pass-1'
                // and 'owner-pass-2', and must answer 400. SetUpAdmin then succeeds with
                // 'owner-pass-1'.
                Assert.Equal(400, host.Post(Messages.jV(), D(Messages.aA(), "owner-pass-1", Messages.Ey(), "owner-pass-2", Messages.kG(), true)).Status);
                var cookie = host.SetUpAdmin("owner-pass-1");
                // Once setup is done, the GET reports setup as false. A second post with two equal
                // values is then refused with mC() instead of succeeding.
                Assert.Equal(false, host.Send("GET", Messages.jj()).Json["setup"]);
                Assert.Equal(Messages.mC(), host.Post(Messages.jV(), D(Messages.aA(), "owner-pass-3", Messages.Ey(), "owner-pass-3", Messages.kG(), true)).Message);
                // The cookie from setup already resolves to a user whose username equals EQ().
                var user = (Dictionary<string, object>)host.Post(Messages.Hn(), D(), CookieHeader(cookie)).Json["user"];
                Assert.Equal(Messages.EQ(), user["username"]);

                Assert.Equal(Messages.MT(), host.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "wrong-pass")).Message);
                // Signing in with the lowercased EQ() still answers 200, so the test asserts that
                // the name is matched without regard to case.
                var signIn = host.Post(Messages.HO(), D(Messages.cU(), Messages.EQ().ToLowerInvariant(), Messages.aA(), "owner-pass-1"));
                Assert.Equal(200, signIn.Status);
                // Hp() with the new sign-in cookie answers 200. Afterwards that cookie resolves to
                // no user, while the earlier setup cookie still does, so only the cookie that was
                // sent is affected.
                Assert.Equal(200, host.Post(Messages.Hp(), D(), CookieHeader(signIn.Cookie)).Status);
                Assert.Null(host.Post(Messages.Hn(), D(), CookieHeader(signIn.Cookie)).Json["user"]);
                Assert.NotNull(host.Post(Messages.Hn(), D(), CookieHeader(cookie)).Json["user"]);
                // Disposing here, before the using block ends, lets the test read the account file
                // and open other services on the same DataDir. The enclosing using calls Dispose
                // again at the end.
                host.Dispose();
                // The account file keeps no password in plain text.
                var accountFile = Path.Combine(host.DataDir, Messages.Iw(), Messages.IX());
                Assert.DoesNotContain("owner-pass-1", FileProtection.ReadEncryptedFile(accountFile));
                // A new service on the same data folder loads the stored owner.
                using (var again = new TestService(dataDir: host.DataDir))
                    Assert.Equal(200, again.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "owner-pass-1")).Status);
                // An account file with a plain-text password, as an earlier version kept it, still signs in and is then kept hashed.
                FileProtection.WriteEncryptedFile(accountFile, "[{\"username\":\"" + Messages.EQ() + "\",\"password\":\"owner-pass-9\",\"role\":\"" + Messages.EQ() + "\"}]");
                using (var again = new TestService(dataDir: host.DataDir))
                    Assert.Equal(200, again.Post(Messages.HO(), D(Messages.cU(), Messages.EQ(), Messages.aA(), "owner-pass-9")).Status);
                // Reading the file again after signing in with the old form shows that the plain
                // value was replaced on disk, not only accepted.
                Assert.DoesNotContain("owner-pass-9", FileProtection.ReadEncryptedFile(accountFile));
            }
        }

        [Fact]
        public void RequestsWithoutKeyOrLicenceAreRefused()
        {
            using (var host = new TestService())
            {
                host.SetUpAdmin();
                // A wrong jp() header value on a KD()-prefixed path answers 401. The correct
                // AccessKey answers 400 when it comes with 'x-a' and 'X-A', one header name given
                // twice in different case.
                Assert.Equal(401, host.Send("POST", Messages.KD() + "tL", "{}", Messages.jp() + ": wrong").Status);
                Assert.Equal(400, host.Send("POST", Messages.tL(), "{}", Messages.jp() + ": " + host.Service.AccessKey, "x-a: 1", "X-A: 2").Status);
                Assert.Equal(Messages.IE(), host.Post(Messages.tL(), D()).Message);
                // 'NOT-A-CODE' is refused with the same Ie() message as the nine-character
                // 'ABC123456'.
                Assert.Equal(Messages.Ie(), host.Post(Messages.jx(), D(Messages.Do(), "NOT-A-CODE")).Message);
                // A code of the licence form goes on to the checksum; one digit too many is refused by the form.
                Assert.Equal(Messages.nC(), host.Post(Messages.jx(), D(Messages.Do(), "abc12345")).Message);
                Assert.Equal(Messages.Ie(), host.Post(Messages.jx(), D(Messages.Do(), "ABC123456")).Message);
            }
        }

        [Fact]
        public void ConsoleRedirectPresenceAndShutdown()
        {
            using (var host = new TestService())
            {
                // A GET on Jw() answers 302, and the joined response headers contain the service's
                // AccessKey.
                var redirect = host.Send("GET", Messages.Jw());
                Assert.Equal(302, redirect.Status);
                Assert.Contains(host.Service.AccessKey, string.Join("\n", redirect.Headers));
                // Without a token from CreateDesktopLifetime, the jl() post answers 403.
                Assert.Equal(403, host.Post(Messages.jl(), D(Messages.Dv(), Messages.jN())).Status);
                var token = host.Service.CreateDesktopLifetime().Token;
                // With the token, a jN() post and then a jn() post both answer 200. A later jN()
                // with the same token answers 403, so after jn() the token is no longer accepted.
                Assert.Equal(200, host.Post(Messages.jl(), D(Messages.Dv(), Messages.jN(), Messages.CH(), token, Messages.jO(), "page")).Status);
                Assert.Equal(200, host.Post(Messages.jl(), D(Messages.Dv(), Messages.jn(), Messages.CH(), token, Messages.jO(), "page")).Status);
                Assert.Equal(403, host.Post(Messages.jl(), D(Messages.Dv(), Messages.jN(), Messages.CH(), token, Messages.jO(), "page")).Status);

                bool stopped = false;
                // ShutdownRequested is replaced with a callback that only sets a flag, which lets
                // the test observe the request.
                host.Service.ShutdownRequested = () => stopped = true;
                // The jt() value must match this process's Id: 1 is refused with 403, while the
                // real Id answers 200 and runs the callback.
                Assert.Equal(403, host.Post(Messages.jS(), D(Messages.jt(), 1)).Status);
                Assert.Equal(200, host.Post(Messages.jS(), D(Messages.jt(), Process.GetCurrentProcess().Id)).Status);
                Assert.True(stopped);
            }
        }

        [Fact]
        public void OwnerManagesUsersThroughTheRouter()
        {
            using (var host = new TestService())
            {
                var owner = host.SetUpAdmin();
                // The user is created as 'Clerk' but found by User under 'clerk', so the stored
                // name is lowercase. The role field equals Mk().
                var created = host.Licensed(Messages.Gv(), D(Messages.cU(), "Clerk", Messages.aA(), "clerk-pass-1", Messages.tM(), new[] { Messages.aY() }), owner);
                Assert.Equal(Messages.Mk(), User(created, "clerk")["role"]);
                // Posting Gv() for 'clerk' with an empty aA() value and DH() set to Dh() turns
                // enabled to false. The following post leaves out DH(), and it comes before the
                // clerk signs in.
                Assert.Equal(false, User(host.Licensed(Messages.Gv(), D(Messages.cU(), "clerk", Messages.aA(), "", Messages.DH(), Messages.Dh()), owner), "clerk")["enabled"]);
                host.Licensed(Messages.Gv(), D(Messages.cU(), "clerk", Messages.aA(), ""), owner);

                var clerk = host.Licensed(Messages.HO(), D(Messages.cU(), "clerk", Messages.aA(), "clerk-pass-1")).Cookie;
                // The clerk's cookie gets 403 on tL() while no cookie gets 401, so a signed-in
                // user without permission is told apart from a caller who is not signed in.
                Assert.Equal(403, host.Licensed(Messages.tL(), D(), clerk).Status);
                Assert.Equal(401, host.Licensed(Messages.tL(), D()).Status);

                // Gw() without aC() is refused with tm(). With aC() set to Cz(), the user is
                // marked deleted and the clerk's cookie stops resolving. Gx() with the same aC()
                // value sets deleted back to false.
                Assert.Equal(Messages.tm(), host.Licensed(Messages.Gw(), D(Messages.cU(), "clerk"), owner).Message);
                Assert.Equal(true, User(host.Licensed(Messages.Gw(), D(Messages.cU(), "clerk", Messages.aC(), Messages.Cz()), owner), "clerk")["deleted"]);
                Assert.Null(host.Licensed(Messages.Hn(), D(), clerk).Json["user"]);
                Assert.Equal(false, User(host.Licensed(Messages.Gx(), D(Messages.cU(), "clerk", Messages.aC(), Messages.Cz()), owner), "clerk")["deleted"]);
                // An unknown path under KD() still answers with Hw() in the JSON message field.
                Assert.Equal(Messages.Hw(), host.Licensed(Messages.KD() + "none", D(), owner).Json["message"]);
            }
        }

        [Fact]
        public void InviteIsCreatedAndRedeemedAndTheDeviceDisabled()
        {
            using (var host = new TestService())
            {
                var owner = host.SetUpAdmin();
                host.Licensed(Messages.Gv(), D(Messages.cU(), "clerk", Messages.aA(), "clerk-pass-1", Messages.tM(), new[] { Messages.aY() }), owner);
                // Gy() for 'clerk', with 'phone' under tN(), returns expiresMinutes 15 and a urls
                // array that may be empty.
                var links = host.Licensed(Messages.Gy(), D(Messages.cU(), "clerk", Messages.tN(), "phone"), owner).Json;
                Assert.Equal(15, links["expiresMinutes"]);
                // Each url carries the invite after the first Ue() marker, so the substring after
                // it is taken. With no urls, the test falls back to CreateInvite on the account
                // store with a fixed licence string.
                var urls = ((System.Collections.IEnumerable)links["urls"]).Cast<string>().ToArray();
                // Links exist only where the machine has an outside IPv4 address.
                var invite = urls.Length > 0 ? urls[0].Substring(urls[0].IndexOf(Messages.Ue()) + Messages.Ue().Length) : host.Accounts.CreateInvite("clerk", "phone", "test-licence");

                // The redeem that follows the jW() route's licence check answers the invited user's name.
                var redeemed = host.Behind((request, headers, stream, client) => host.Service.RedeemLicensedInvite(request, stream, client), D(Messages.GM(), invite));
                // The redeem reply names 'clerk' and sets a cookie, and that cookie then resolves
                // to the same user.
                Assert.Equal("clerk", redeemed.Json["username"]);
                var phone = redeemed.Cookie;
                Assert.Equal("clerk", ((Dictionary<string, object>)host.Licensed(Messages.Hn(), D(), phone).Json["user"])["username"]);
                // The owner's tL() listing must show exactly one device for clerk, or Single
                // throws. Sending its id under aZ() to Gz() empties the list and the phone cookie
                // stops resolving.
                var listed = (System.Collections.IEnumerable)User(host.Licensed(Messages.tL(), D(), owner), "clerk")["devices"];
                var id = (string)listed.Cast<Dictionary<string, object>>().Single()["id"];

                Assert.Empty((System.Collections.IEnumerable)User(host.Licensed(Messages.Gz(), D(Messages.aZ(), id), owner), "clerk")["devices"]);
                Assert.Null(host.Licensed(Messages.Hn(), D(), phone).Json["user"]);
            }
        }
    }
}
