/*
 * Tests the support-chat helpers. SpkiPin checks a DER certificate's key against a list of pins.
 * Chatwoot recognises widget URLs, adds a conversation parameter, parses prefixed messages, stores
 * a token per widget and builds the set-user script. SupportCache keeps one support entry per
 * tenant under local application data.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Calralio.Core;
using Xunit;

namespace Calralio.Tests
{
    public class SupportTests
    {
        // openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -subj /CN=test -days 3650
        const string Cert = "MIIBdDCCARmgAwIBAgIUWoXsCQ2/qb+Bi/AzS/dGXh/TWNcwCgYIKoZIzj0EAwIwDzENMAsGA1UEAwwEdGVzdDAeFw0yNjEyMTgxMjE5NTZaFw0zNjEyMTUxMjE5NTZaMA8xDTALBgNVBAMMBHRlc3QwWTATBgcqhkjOPQIBBggqhkjOPQMBBwNCAAQt+csevaa/effgDwn154miZd54ExgfZMiw16ZEmds1y+9PFXye9sU4cee5jePRvZqviEPhNJcIQCKxRVvv5H1Bo1MwUTAdBgNVHQ4EFgQU/rQMQ3wyXrlnkDE8hHMoSM4yHuwwHwYDVR0jBBgwFoAU/rQMQ3wyXrlnkDE8hHMoSM4yHuwwDwYDVR0TAQH/BAUwAwEB/zAKBggqhkjOPQQDAgNJADBGAiEAzycf2nmk+WfdxN88fsWge2sovMBUYUwYkgr8mNSBDR8CIQDzeikV2YJv1oRzkgqsZ2AweInA0clDRTynZOzN4lhgaw==";
        // openssl x509 -pubkey -noout | openssl pkey -pubin -outform der | openssl dgst -sha256 -binary | base64
        const string Pin = "aVI5nTs8yV5Oo0NUYx0tJGQRfz6A3ykckaE3wzIlpnY=";

        /// <summary>
        /// Each pin is trimmed before a case-sensitive comparison, and null or unmatched entries
        /// are skipped. An empty pin list or a truncated certificate returns false instead of
        /// throwing.
        /// </summary>
        [Fact]
        public void Spki_pin_matches_only_the_certificates_key()
        {
            var der = Convert.FromBase64String(Cert);
            Assert.True(SpkiPin.Matches(der, new[] { "other", null, " " + Pin + " " }));
            Assert.False(SpkiPin.Matches(der, new[] { Pin.ToLowerInvariant(), "" }));
            Assert.False(SpkiPin.Matches(der, new string[0]));
            Assert.False(SpkiPin.Matches(der.Take(120).ToArray(), new[] { Pin }));
        }

        const string Widget = "https://chat.example/widget?website_token=abc";

        /// <summary>
        /// Both the path and the website_token key are matched case-insensitively, and a URL
        /// without that key, or a null one, is refused.
        /// </summary>
        [Fact]
        public void Chatwoot_urls_and_messages()
        {
            Assert.True(Chatwoot.IsWidget("https://chat.example/WIDGET?Website_Token=abc"));
            Assert.False(Chatwoot.IsWidget("https://chat.example/widget?x=1"));
            Assert.False(Chatwoot.IsWidget(null));

            // The parameter goes in before the fragment with its value escaped, so the space
            // becomes %20.
            var url = Chatwoot.WithConversation(Widget + "#top", "a.b c");
            Assert.Equal(Widget + "&cw_conversation=a.b%20c#top", url);
            // A URL that already carries a conversation is returned unchanged, and a null id adds
            // nothing.
            Assert.Equal(url, Chatwoot.WithConversation(url, "x.y.z"));
            Assert.Equal(Widget, Chatwoot.WithConversation(Widget, null));

            const string p = Chatwoot.Prefix;
            // A token is returned only for a loaded event behind Prefix. A two-part value such as
            // a.b is refused, as is an unprefixed message.
            Assert.Equal("aa.b-_.", Chatwoot.LoadedToken(p + "{\"event\":\"loaded\",\"config\":{\"authToken\":\"aa.b-_.\"}}"));
            Assert.Null(Chatwoot.LoadedToken(p + "{\"event\":\"loaded\",\"config\":{\"authToken\":\"a.b\"}}"));
            Assert.Null(Chatwoot.LoadedToken(p + "{\"event\":\"opened\",\"config\":{\"authToken\":\"a.b.c\"}}"));
            Assert.Null(Chatwoot.LoadedToken("{\"event\":\"loaded\",\"config\":{\"authToken\":\"a.b.c\"}}"));
            Assert.True(Chatwoot.IsCloseRequest(p + "{\"type\":\"close-widget\"}"));
            // A truncated JSON body is not treated as a close request.
            Assert.False(Chatwoot.IsCloseRequest(p + "{\"type\":"));
        }

        /// <summary>
        /// The token file is keyed by the widget URL, so the fragment and the cw_conversation
        /// parameter don't change which file is read.
        /// </summary>
        [Fact]
        public void Chatwoot_token_is_kept_per_widget_url()
        {
            var dir = Path.Combine(Path.GetTempPath(), "calralio-" + Guid.NewGuid().ToString("N"));
            try
            {
                Chatwoot.SaveToken(dir, Widget + "#f", "x.y.z");
                // The same widget after WithConversation reads the same file; another widget has none.
                Assert.Equal("x.y.z", Chatwoot.SavedToken(dir, Chatwoot.WithConversation(Widget, "x.y.z")));
                Assert.Null(Chatwoot.SavedToken(dir, Widget + "2"));
                // Overwriting the single stored file with junk bytes makes SavedToken return null
                // instead of throwing.
                File.WriteAllBytes(Directory.GetFiles(dir).Single(), new byte[] { 1, 2, 3 });
                Assert.Null(Chatwoot.SavedToken(dir, Widget));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        /// <summary>
        /// A blank email yields no script. Otherwise the email is trimmed and used as identifier,
        /// email and name.
        /// </summary>
        [Fact]
        public void Set_user_script_posts_the_account_as_escaped_json()
        {
            Assert.Null(Chatwoot.SetUserScript(new Account { Email = " " }));
            var js = Chatwoot.SetUserScript(new Account { Email = " u<1>@e.com ", HasPlan = true, PlanName = "Pro \"x\"",
                Balance = 1250, Used = 1610612736 });
            Assert.StartsWith("window.postMessage(\"", js);
            Assert.EndsWith("\",'*');", js);
            // The argument between postMessage( and the trailing target is decoded as a JSON
            // string, which proves it is a valid quoted literal.
            var literal = js.Substring("window.postMessage(".Length, js.Length - "window.postMessage(".Length - ",'*');".Length);
            Assert.DoesNotContain("<", literal);
            string data;
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(literal)))
                data = (string)new DataContractJsonSerializer(typeof(string)).ReadObject(ms);
            const string id = @"""u\u003c1\u003e@e.com""";
            // Balance 1250 shows as "12.5", and Used 1610612736 bytes, which is 1.5 × 2^30, shows
            // as "1.50 GB". No total is set, so the total shows "0.00 GB".
            Assert.Equal(Chatwoot.Prefix + @"{""event"":""set-user"",""identifier"":" + id + @",""user"":{""email"":" + id + @",""name"":" + id
                + @",""custom_attributes"":{""balance"":""12.5"",""plan"":""Pro \""x\"""",""expire_time"":""长期有效"","
                + @"""used_traffic"":""1.50 GB"",""all_traffic"":""0.00 GB""}}}", data);
        }

        /// <summary>
        /// The entry lives in support.bin under LocalAppData\Calralio\&lt;tenant&gt;; a unique
        /// tenant keeps runs apart, and the folder is removed afterwards.
        /// </summary>
        [Fact]
        public void Support_entry_is_remembered_per_tenant_and_dropped_without_a_web_url()
        {
            var tenant = "test-" + Guid.NewGuid().ToString("N");
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calralio", tenant);
            try
            {
                SupportCache.Remember(tenant, new Info { SupportUrl = Widget, SupportPins = new[] { Pin } });
                var c = SupportCache.Load(tenant);
                // With only a URL given, both Url and Key are that URL and the host list is empty.
                Assert.Equal((Widget, Widget, 0), (c.Url, c.Key, c.Hosts.Length));
                Assert.Equal(new[] { Pin }, c.Pins);
                Assert.Null(SupportCache.Load("other-" + tenant));

                // Remembering an entry whose URL is not a web address removes the stored file.
                SupportCache.Remember(tenant, new Info { SupportUrl = "mailto:help@example.com" });
                Assert.False(File.Exists(Path.Combine(dir, "support.bin")));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
