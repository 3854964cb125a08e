using Xunit;

namespace Norvano.VW.Plf.Web.Core.Tests
{
    [Collection("site")]
    public class TagTests
    {
        private const string Screen = "&RVWRTQS_RESPFORMAT=json&RVWRTQS_COMPONENT=SalesOrder&RVWRTQS_ACTIVITY=soentry&RVWRTQS_ILBO=soentry_main&RVWRTQS_OUINSTANCEID=2";
        private readonly SiteFixture _site;

        public TagTests(SiteFixture site)
        {
            _site = site;
        }

        private static string Keys(string customer)
        {
            return "<tag><tagkeys><k n='custno' v='" + customer + "'/><k n='site' v='S1'/></tagkeys></tag>";
        }

        private string Tag(SiteClient client, string user, string content, string entity, string body, string extra = "")
        {
            string query = "RVWRTQS_CONTENT=" + content + Screen + "&RVWRTQS_USER=" + user + "&RVWRTQS_ENTITY=" + entity + extra;
            return body == null ? client.Get(query) : client.Post(query, body);
        }

        [Fact]
        public void TagsAreAddedListedAndRemovedOnARecord()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            string first = Tag(alice, "alice", "addtagitem", "Customer", Keys("C1"), "&RVWRTQS_TAGVAL=vip&RVWRTQS_TAGSCOPE=pb");
            string id = first.Substring(7, first.IndexOf(',') - 7);
            Assert.Equal("[{\"id\":" + id + ",\"value\":\"vip\",\"scope\":\"pb\",\"user\":\"alice\"}]", first);
            string both = Tag(alice, "alice", "addtagitem", "Customer", Keys("C1"), "&RVWRTQS_TAGVAL=late payer&RVWRTQS_TAGSCOPE=pr");
            Assert.Contains("\"value\":\"late payer\",\"scope\":\"pr\"", both);
            Assert.DoesNotContain("C2", Tag(alice, "alice", "addtagitem", "Customer", Keys("C2"), "&RVWRTQS_TAGVAL=vip&RVWRTQS_TAGSCOPE=xx"));

            Assert.Equal(both, Tag(alice, "alice", "gettagitems", "Customer", Keys("C1")));
            // the private tag is alice's alone
            Assert.Equal(first, Tag(alice, "bob", "gettagitems", "Customer", Keys("C1")));

            Assert.Equal(both.Replace(first.TrimEnd(']') + ",", "["), Tag(alice, "alice", "removetagitem", "Customer", Keys("C1"), "&RVWRTQS_TAGID=" + id));
            Assert.Equal("<error>No tag " + id + "</error>", Tag(alice, "alice", "removetagitem", "Customer", Keys("C1"), "&RVWRTQS_TAGID=" + id));
        }

        [Fact]
        public void TagKeysCategoriesAndDocumentsAreFound()
        {
            var bob = SiteClient.SignIn(_site, "bob");
            Tag(bob, "bob", "addtagitem", "Vendor", Keys("V1"), "&RVWRTQS_TAGVAL=preferred&RVWRTQS_TAGSCOPE=pb");
            Tag(bob, "bob", "addtagitem", "Vendor", Keys("V2"), "&RVWRTQS_TAGVAL=preferred&RVWRTQS_TAGSCOPE=pb");
            Tag(bob, "bob", "addtagitem", "Vendor", Keys("V2"), "&RVWRTQS_TAGVAL=blocked&RVWRTQS_TAGSCOPE=pr");

            Assert.Contains("{\"entity\":\"vendor\",\"keys\":[\"custno\",\"site\"]}", Tag(bob, "bob", "tag_validate", "", null));
            Assert.Equal("[\"blocked\",\"preferred\"]", Tag(bob, "bob", "gettagcatitems", "", null, "&RVWRTQS_CATNAME=Vendor"));
            Assert.Equal("[\"preferred\"]", Tag(bob, "alice", "gettagcatitems", "", null, "&RVWRTQS_CATNAME=Vendor"));
            Assert.Equal("<docs><doc><k n=\"custno\" v=\"V1\" /><k n=\"site\" v=\"S1\" /></doc><doc><k n=\"custno\" v=\"V2\" /><k n=\"site\" v=\"S1\" /></doc></docs>",
                         Tag(bob, "bob", "gettagsrchitems", "Vendor", null, "&RVWRTQS_SRCHTAGVAL=preferred"));
        }

        [Fact]
        public void PostedBodyThatIsNotXmlAnswersTheErrorText()
        {
            Assert.StartsWith("Error getting Tag Items 1 - ", Tag(SiteClient.SignIn(_site, "alice"), "alice", "gettagitems", "Customer", "custno=C1"));
        }
    }
}
