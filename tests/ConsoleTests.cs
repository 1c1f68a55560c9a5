/*
 * Drives a demo TestService over HTTP to check the browser console. The page and its script must
 * come back with the expected content types, and unlisted or disguised script paths must answer
 * 404. Every quoted API path in the script must match a route string taken from Messages. Each
 * test builds its own host in a using block, so the service is disposed even when an assertion
 * fails.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Resources;
using Xunit;

namespace CameraArchive.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void PageAndScriptAreServedWithTheirTypes()
        {
            using (var host = new TestService(demo: true))
            {
                var page = host.Send("GET", Messages.BZ());
                Assert.Equal(200, page.Status);
                Assert.Equal(Messages.jJ(), page.Header("Content-Type"));
                Assert.Contains("<script src=\"/app.js\"></script>", page.Body);
                var script = host.Send("GET", "/app.js");
                Assert.Equal(200, script.Status);
                Assert.Equal(Messages.ji(), script.Header("Content-Type"));
                // An unknown script name is not served, so only the named script file is
                // reachable.
                Assert.Equal(404, host.Send("GET", "/missing.js").Status);
            }
        }

        [Fact]
        public void RefusedPathsAreNotFound()
        {
            using (var host = new TestService(demo: true))
            {
                // Each path puts another segment before or around app.js, one of them with an
                // encoded slash (%2F); every one must give 404 and never the script.
                foreach (var path in new[] { "/" + Messages.Ed() + "app.js", "/" + Messages.EQ() + "/app.js", "/" + Messages.dj() + "/app.js", "/" + Messages.EE() + "/app.js", "/" + Messages.EE() + "%2Fapp.js" })
                    Assert.Equal(404, host.Send("GET", path).Status);
            }
        }

        /// <summary>Every path the script posts to is one of the service's routes or lies under one of its route prefixes.</summary>
        [Fact]
        public void ScriptPostsOnlyToKnownRoutes()
        {
            // Routes are gathered by reflection rather than written out. Every static
            // parameterless string method of Messages is invoked, and only values that start with
            // the Messages.JZ() string are kept.
            var routes = typeof(Messages).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0)
                .Select(m => (string)m.Invoke(null, null)).Where(v => v.StartsWith(Messages.JZ())).ToArray();
            using (var host = new TestService(demo: true))
            {
                // The regex takes every single-quoted literal in the script that starts with
                // /api/. NotEmpty keeps the loop from passing vacuously when nothing matches.
                var paths = Regex.Matches(host.Send("GET", "/app.js").Body, "'(/api/[^']*)'").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                Assert.NotEmpty(paths);
                // A path passes if it equals a route, or if the route ends in "/" and the path is
                // longer and starts with it. A route "/api/a/" accepts "/api/a/b" but not
                // "/api/ab".
                foreach (var path in paths)
                    Assert.True(routes.Any(r => path == r || r.EndsWith("/") && path.StartsWith(r) && path.Length > r.Length), path);
            }
        }
    }
}
