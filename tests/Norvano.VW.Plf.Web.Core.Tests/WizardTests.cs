/*
 * Checks the JSON services for menus, favourites and default launch: the menu map grouped by
 * activity class, menu search, per-user saved favourites and default launch, and several services
 * that answer rows. Answers are parsed with Json.NET into MenuCategory and FavoritesCategory, or
 * compared as raw JSON text.
 */
using Newtonsoft.Json;
using Xunit;

namespace Norvano.VW.Plf.Web.Core.Tests
{
    [Collection("site")]
    public class WizardTests
    {
        private readonly SiteFixture _site;

        public WizardTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void MenuMapIsGroupedByActivityClass()
        {
            var menu = JsonConvert.DeserializeObject<MenuCategory>(SiteClient.SignIn(_site, "alice").Get("RVWRTQS_CONTENT=menumap"));
            // Group keys keep the order the service sends: Sales, Finance, Inventory.
            Assert.Equal(new[] { "Sales", "Finance", "Inventory" }, menu.menuGroup.Keys);
            Assert.Equal(2, menu.menuGroup["Finance"].menuMap.Count);
            // Items inside a group keep their order, so index 1 of Finance is the report on
            // glenq_main.
            Assert.Equal("glenq_main", menu.menuGroup["Finance"].menuMap[1].stilbo);
            Assert.Equal("report", menu.menuGroup["Finance"].menuMap[1].acttype);
        }

        [Fact]
        public void MenuSearchFindsItemsByNameOrTooltip()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            // Only groups holding a match are returned. Text that matches nothing gives an empty
            // group map.
            var found = JsonConvert.DeserializeObject<MenuCategory>(alice.Get("RVWRTQS_CONTENT=menusearch&RVWRTQS_SRCHTEXT=ORDER"));
            Assert.Equal(new[] { "Sales" }, found.menuGroup.Keys);
            Assert.Equal(2, found.menuGroup["Sales"].menuMap.Count);
            Assert.Empty(JsonConvert.DeserializeObject<MenuCategory>(alice.Get("RVWRTQS_CONTENT=menusearch&RVWRTQS_SRCHTEXT=payroll")).menuGroup);
        }

        [Fact]
        public void SavedFavouritesAndDefaultLaunchAreFetchedBack()
        {
            var bob = SiteClient.SignIn(_site, "bob");
            // bob starts with no saved favourites. The POSTed body uses unquoted keys and single
            // quotes.
            Assert.Empty(JsonConvert.DeserializeObject<FavoritesCategory>(bob.Get("RVWRTQS_CONTENT=fetch_mapped_favorites")).FavoritesMap);
            bob.Post("RVWRTQS_CONTENT=save_mapped_favorites", "{FavoritesMap:[{cmpname:'Stock',actname:'stkadj',actdesc:'Stock Adjustment',stilbo:'stkadj_main',isedk:'0',acttype:'screen'}]}");
            var saved = JsonConvert.DeserializeObject<FavoritesCategory>(bob.Get("RVWRTQS_CONTENT=fetch_mapped_favorites")).FavoritesMap;
            Assert.Equal("Stock Adjustment", Assert.Single(saved).actdesc);

            // Only the fetch after this set is checked, and it answers bob's single row.
            bob.Get("RVWRTQS_CONTENT=setdeflaunch&RVWRTQS_COMPONENT=PurchaseOrder&RVWRTQS_ACTIVITY=poentry&RVWRTQS_ILBO=poentry_main");
            Assert.Equal("[{\"user\":\"bob\",\"cmpname\":\"PurchaseOrder\",\"actname\":\"poentry\",\"stilbo\":\"poentry_main\"}]", bob.Get("RVWRTQS_CONTENT=getdeflaunch"));
            // alice's rows stay her own
            Assert.Equal("[{\"user\":\"alice\",\"cmpname\":\"SalesOrder\",\"actname\":\"soentry\",\"stilbo\":\"soentry_main\"}]", SiteClient.SignIn(_site, "alice").Get("RVWRTQS_CONTENT=getdeflaunch"));
        }

        [Fact]
        public void OtherServicesAnswerTheirRowsAsPlainJson()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            // favorites and menutag parse into the same shapes as above. The other services answer
            // arrays of row objects.
            Assert.Equal("SalesOrder", JsonConvert.DeserializeObject<FavoritesCategory>(alice.Get("RVWRTQS_CONTENT=favorites")).FavoritesMap[0].cmpname);
            Assert.Equal(new[] { "Sales", "Finance" }, JsonConvert.DeserializeObject<MenuCategory>(alice.Get("RVWRTQS_CONTENT=menutag")).menuGroup.Keys);
            Assert.Contains("{\"rolecode\":\"STOCKCLERK\",\"roledesc\":\"Stock Clerk\"}", alice.Get("RVWRTQS_CONTENT=getallroles"));
            Assert.Equal("[{\"user\":\"alice\",\"msgcount\":\"3\"}]", alice.Get("RVWRTQS_CONTENT=getmsgcount"));
            Assert.Equal("[{\"steplaunch\":\"1\"}]", alice.Get("RVWRTQS_CONTENT=getsteplaunchflag"));
        }

        [Fact]
        public void ServiceMessageAnswersError500()
        {
            // an anonymous session has no session token
            Assert.Equal("[500,'Session token is missing']", SiteClient.SignIn(_site, null).Get("RVWRTQS_CONTENT=menumap"));
        }
    }
}
