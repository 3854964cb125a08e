/*
 * Covers the tag service: adding, listing, removing, validating, categorising and searching tags
 * on records. Each record is identified by a tagkeys XML body of key name and value pairs. All
 * requests go through one client signed in as alice, while the acting user is sent as
 * RVWRTQS_USER, and that parameter decides whose private tags are visible. Tags stay on the shared
 * site, so each test uses a different entity name and its counts are exact only within that
 * entity.
 */
using Xunit;

namespace Norvano.VW.Plf.Web.Core.Tests
{
    [Collection("site")]
    public class TagTests
    {
        private const string Screen = "&RVWRTQS_RESPFORMAT=json&RVWRTQS_COMPONENT=SalesOrder&RVWRTQS_ACTIVITY=soentry&RVWRTQS_ILBO=soentry_main&RVWRTQS_OUINSTANCEID=2";
        private readonly SiteClient _client;

        public TagTests(SiteFixture site)
        {
            // xUnit creates a new instance for each test, so each test signs in its own client.
            _client = SiteClient.SignIn(site, "alice");
        }

        private static string Keys(string record)
        {
            // The "no" key varies per record, and "site" is always S1.
            return "<tag><tagkeys><k n='no' v='" + record + "'/><k n='site' v='S1'/></tagkeys></tag>";
        }

        private string Tag(string user, string content, string entity, string body, string extra = "")
        {
            string query = "RVWRTQS_CONTENT=" + content + Screen + "&RVWRTQS_USER=" + user + "&RVWRTQS_ENTITY=" + entity + extra;
            // A null body sends a GET; any other body is POSTed.
            return body == null ? _client.Get(query) : _client.Post(query, body);
        }

        private string Add(string user, string entity, string record, string value, string scope)
        {
            return Tag(user, "addtagitem", entity, Keys(record), "&RVWRTQS_TAGVAL=" + value + "&RVWRTQS_TAGSCOPE=" + scope);
        }

        [Fact]
        public void AddedTagsComeBackWithTheRecordsTags()
        {
            string first = Add("alice", "Customer", "C1", "vip", "pb");
            // An add answers the record's full tag list as JSON, each tag with a numeric id,
            // value, scope and user.
            Assert.Matches("^\\[{\"id\":\\d+,\"value\":\"vip\",\"scope\":\"pb\",\"user\":\"alice\"}]$", first);
            // Scope "XX" comes back as "pb", as does a missing RVWRTQS_TAGSCOPE in the last
            // assertion.
            string both = Add("alice", "Customer", "C1", "late payer", "XX");
            Assert.StartsWith(first.TrimEnd(']') + ",", both);
            Assert.EndsWith(",\"value\":\"late payer\",\"scope\":\"pb\",\"user\":\"alice\"}]", both);
            // An empty value is refused with a JSON error object instead of the list.
            Assert.Equal("{\"error\":\"A tag needs an entity, keys and a value\"}", Add("alice", "Customer", "C1", "", "pb"));
            Assert.EndsWith(",\"value\":\"new\",\"scope\":\"pb\",\"user\":\"alice\"}]", Tag("alice", "addtagitem", "Customer", Keys("C1"), "&RVWRTQS_TAGVAL=new"));
        }

        [Fact]
        public void RecordsTagsHidePrivateTagsFromOtherUsers()
        {
            string shared = Add("alice", "Order", "O1", "urgent", "pb");
            Add("alice", "Order", "O1", "check credit", "pr");
            Add("alice", "Order", "O2", "urgent", "pb");
            Assert.Contains("\"value\":\"check credit\",\"scope\":\"pr\"", Tag("alice", "gettagitems", "Order", Keys("O1")));
            // bob's list equals alice's first answer: the private tag is left out and O2's tag
            // never appears.
            Assert.Equal(shared, Tag("bob", "gettagitems", "Order", Keys("O1")));
        }

        [Fact]
        public void RemovedTagIsGoneFromTheRecord()
        {
            string tagged = Add("alice", "Invoice", "I1", "disputed", "pb");
            // The id starts after the 7 characters [{"id": and runs up to the first comma. For
            // [{"id":42,... this gives "42".
            string id = tagged.Substring(7, tagged.IndexOf(',') - 7);
            Add("alice", "Invoice", "I1", "paid", "pb");
            Assert.Matches("^\\[{\"id\":\\d+,\"value\":\"paid\",\"scope\":\"pb\",\"user\":\"alice\"}]$", Tag("alice", "removetagitem", "Invoice", Keys("I1"), "&RVWRTQS_TAGID=" + id));
            // A second removal of the same id answers an XML error element, not JSON.
            Assert.Equal("<error>No tag " + id + "</error>", Tag("alice", "removetagitem", "Invoice", Keys("I1"), "&RVWRTQS_TAGID=" + id));
        }

        [Fact]
        public void TagValidateListsTheEntitiesAndKeysTaggedOnTheScreen()
        {
            Add("alice", "Supplier", "S7", "local", "pb");
            // Entity names come back lower-cased with their key names, for tags added on this
            // screen. The next call uses another ILBO and does not list the entity.
            Assert.Contains("{\"entity\":\"supplier\",\"keys\":[\"no\",\"site\"]}", Tag("alice", "tag_validate", "", null));
            Assert.DoesNotContain("supplier", Tag("alice", "tag_validate", "", null, "&RVWRTQS_ILBO=other"));
            // without a response format: JSON
            Assert.Contains("{\"entity\":\"supplier\",\"keys\":[\"no\",\"site\"]}", _client.Get("RVWRTQS_CONTENT=tag_validate&RVWRTQS_COMPONENT=SalesOrder&RVWRTQS_ACTIVITY=soentry&RVWRTQS_ILBO=soentry_main&RVWRTQS_USER=alice"));
        }

        [Fact]
        public void CategoryListsTheDistinctValuesTheUserMaySee()
        {
            Add("alice", "Vendor", "V1", "preferred", "pb");
            Add("alice", "Vendor", "V2", "preferred", "pb");
            Add("alice", "Vendor", "V2", "blocked", "pr");
            // Each value appears once, in alphabetical order here. The private value is listed
            // only for its owner.
            Assert.Equal("[\"blocked\",\"preferred\"]", Tag("alice", "gettagcatitems", "", null, "&RVWRTQS_CATNAME=Vendor"));
            Assert.Equal("[\"preferred\"]", Tag("bob", "gettagcatitems", "", null, "&RVWRTQS_CATNAME=Vendor"));
        }

        [Fact]
        public void SearchFindsTheRecordsTaggedWithTheValue()
        {
            Add("alice", "Item", "T1", "fragile", "pb");
            Add("alice", "Item", "T2", "fragile", "pb");
            Add("alice", "Item", "T3", "bulk", "pb");
            // "Fragile" finds tags stored as "fragile", so matching ignores case. The answer is
            // the matching records' keys as an XML docs list.
            Assert.Equal("<docs><doc><k n=\"no\" v=\"T1\" /><k n=\"site\" v=\"S1\" /></doc><doc><k n=\"no\" v=\"T2\" /><k n=\"site\" v=\"S1\" /></doc></docs>",
                         Tag("alice", "gettagsrchitems", "Item", null, "&RVWRTQS_SRCHTAGVAL=Fragile"));
        }

        [Fact]
        public void PostedBodyThatIsNotXmlAnswersTheErrorText()
        {
            // The body "no=C1" is not XML, so the answer is error text instead of a list.
            Assert.StartsWith("Error getting Tag Items 1 - ", Tag("alice", "gettagitems", "Customer", "no=C1"));
        }
    }
}
