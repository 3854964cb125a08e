/*
 * Checks, end to end, the menu responses served by the running site: the BPC menu, the component
 * menu of one BPC, favourites with recent activities, and the category menu. Each test signs in a
 * fresh SiteClient against the shared site fixture. It compares the returned script text exactly
 * or by fragments, so any change in spacing or quoting of the generated JavaScript fails these
 * tests. Successful answers start with a "200$#$" status prefix, and errors come back as a
 * bracketed 500 array.
 */
using Xunit;

namespace Norvano.VW.Plf.Web.Core.Tests
{
    [Collection("site")]
    public class MenuTests
    {
        /// <summary>
        /// The one site started for the "site" collection. State such as sessions lives on that
        /// single server, so tests here must not rely on running in any order.
        /// </summary>
        private readonly SiteFixture _site;

        public MenuTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void BpcMenuAppliesEnterpriseIncrementalRules()
        {
            // A separator comes before the Reports entry, which carries isCustom and follows the
            // standard BPCs.
            string alice = SiteClient.SignIn(_site, "alice").Get("RVWRTQS_CONTENT=bpc");
            Assert.Equal("200$#$ menuBPC.add({id:'New::SAL::::true', hideOnClick:false, text: \"Sales\", menu:{ items:[ {text:'....'} ]} }, "
                         + "{id:'New::FIN::::true', hideOnClick:false, text: \"Finance and Accounts\", menu:{ items:[ {text:'....'} ]} },new Ext.menu.Separator(),"
                         + "{isCustom:'true', id:'New::RPT::::true', hideOnClick:false, text: \"Reports\", menu:{ items:[ {text:'....'} ]} })", alice);

            // bob's BPCs come from the security object's GetAllBPCInfo
            string bob = SiteClient.SignIn(_site, "bob").Get("RVWRTQS_CONTENT=bpc");
            // bob's menu starts with Inventory, and Purchasing appears somewhere after it.
            Assert.StartsWith("200$#$ menuBPC.add({id:'New::INV::::true', hideOnClick:false, text: \"Inventory\"", bob);
            Assert.Contains("{id:'New::PUR::::true', hideOnClick:false, text: \"Purchasing\"", bob);
        }

        [Fact]
        public void ComponentMenuListsTheBpcsComponentsAndCustomItems()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            // The BPC menu is requested first on the same client. The last request in this test
            // sends a BPCID and BPCTEXT that do not belong together.
            alice.Get("RVWRTQS_CONTENT=bpc");
            string sales = alice.Get("RVWRTQS_CONTENT=component&RVWRTQS_BPCID=SAL&RVWRTQS_BPCTEXT=Sales");
            // Each component becomes a submenu. Its activities call plfState.LaunchActivity with
            // the component, activity, screen and a final flag.
            Assert.StartsWith("new Ext.menu.Menu({items:[{hideDelay:50, cn:'salesorder', text: 'Sales Order', hideOnClick:false, menu:{items:[{hideDelay:50, text:\"Order Entry\", handler:function(){plfState.LaunchActivity(\"sales\", \"Order Entry\", 'SalesOrder', 'soentry', 'soentry_main',0);}, leaf : true}", sales);
            Assert.Contains("'SalesOrder', 'soview', 'soview_main',true);}, leaf : true},new Ext.menu.Separator(),{isCustom:'true', hideDelay:50, text:\"Quick Order View\"", sales);
            Assert.Contains("'Quote', 'qtentry', 'qtentry_main',0);}, leaf : true}]} }]})", sales);
            // A Quote activity appears while "Quote Copy" does not, so activities are filtered per
            // user rather than listed whole.
            Assert.DoesNotContain("Quote Copy", sales);

            // a replacing custom BPC, built from the custom file on the user's activities
            Assert.Equal("new Ext.menu.Menu({items:[{hideDelay:50, cn:'RPTSAL', text: 'Sales Reports', hideOnClick:false, menu:{items:[{isCustom:'true', hideDelay:50, text:\"Orders by Customer\", "
                         + "handler:function(){plfState.LaunchActivity(\"Reports\",\"Orders by Customer\", 'SalesOrder', 'soview', 'soview_main',true);}, leaf : true}]}},"
                         + "{isCustom:'true', hideDelay:50, text:\"Trial Balance\", handler:function(){plfState.LaunchActivity(\"Reports\",\"Trial Balance\", 'Ledger', 'glenq', 'glenq_main',false);}, leaf : true}]})",
                         alice.Get("RVWRTQS_CONTENT=component&RVWRTQS_BPCID=RPT&RVWRTQS_BPCTEXT=Reports"));

            // BPC id SAL sent with the text "Finance" answers a 500 error array instead of a menu.
            Assert.Equal("[500,'Unable to process user request or requested meta data is invalid, please try again.']",
                         alice.Get("RVWRTQS_CONTENT=component&RVWRTQS_BPCID=SAL&RVWRTQS_BPCTEXT=Finance"));
        }

        [Fact]
        public void ComponentMenuBeforeBpcMenuComesFromPermittedComponents()
        {
            // No BPC menu request comes before this one on bob's client, and the component menu is
            // still built.
            string stock = SiteClient.SignIn(_site, "bob").Get("RVWRTQS_CONTENT=component&RVWRTQS_BPCID=INV&RVWRTQS_BPCTEXT=Inventory");
            // Items inside a component are joined with ", " here, unlike the Sales menu. The last
            // argument is 0 or 1 rather than true or false.
            Assert.Equal("new Ext.menu.Menu({items:[{hideDelay:50, cn:'stock', text: 'Stock Control', hideOnClick:false, menu:{items:["
                         + "{hideDelay:50, text:\"Stock Adjustment\", handler:function(){plfState.LaunchActivity(\"Inventory\",\"Stock Adjustment\", 'Stock', 'stkadj', 'stkadj_main',0);}, leaf : true}, "
                         + "{hideDelay:50, text:\"Stock Enquiry\", handler:function(){plfState.LaunchActivity(\"Inventory\",\"Stock Enquiry\", 'Stock', 'stkenq', 'stkenq_main',1);}, leaf : true}]} }, "
                         + "{hideDelay:50, cn:'purchaseorder', text: 'Purchase Order', hideOnClick:false, menu:{items:["
                         + "{hideDelay:50, text:\"PO Entry\", handler:function(){plfState.LaunchActivity(\"Inventory\",\"PO Entry\", 'PurchaseOrder', 'poentry', 'poentry_main',0);}, leaf : true}]} }]})", stock);
        }

        [Fact]
        public void FavouritesAndRecentActivitiesAreSplitByELearningFlag()
        {
            // Two status-prefixed menus joined by "##$##": favourites with id 'fav', then recent
            // activities with id 'rec'. Recent items call LaunchActivityEx with three extra
            // arguments.
            Assert.Equal("200$#$new Ext.menu.Menu({id:'fav', items: [{text:\"Order Entry\", handler:function(){plfState.LaunchActivity('Favourites',\"Order Entry\", 'SalesOrder', 'soentry', 'soentry_main', 0);}}, "
                         + "{text:\"Ledger Enquiry\", handler:function(){plfState.LaunchActivity('Favourites',\"Ledger Enquiry\", 'Ledger', 'glenq', 'glenq_main', 1);}}]})##$##"
                         + "200$#$new Ext.menu.Menu({id:'rec', items: [{text:\"Quote Entry\", handler:function(){plfState.LaunchActivityEx('Recent Activities',\"Quote Entry\", 'Quote', 'qtentry', 'qtentry_main', 0, 'screen', 'A17', 'print');}}]})",
                         SiteClient.SignIn(_site, "alice").Get("RVWRTQS_CONTENT=fav"));
            // An empty favourites list still yields a menu, but with status 500, while the recent
            // part stays 200.
            Assert.StartsWith("500$#$new Ext.menu.Menu({id:'fav', items: []})##$##200$#$new Ext.menu.Menu({id:'rec', items: [{text:\"Stock Enquiry\"",
                              SiteClient.SignIn(_site, "bob").Get("RVWRTQS_CONTENT=fav"));
        }

        [Fact]
        public void CategoryMenuListsCategoriesOfTheLanguagesFile()
        {
            // Categories come with their image and key. In every entry the sixth LaunchActivity
            // argument varies per activity and the last one is true.
            Assert.Equal("[{d: 'Daily', img: 'daily.png', k: 'Daily', store:[{catkey: 'Daily', desc: 'Order Entry', name: 'Order Entry', handler: function(){plfState.LaunchActivity('Order Entry','Order Entry', 'SalesOrder', 'soentry', 'soentry_main',false,'','',true);}},"
                         + "{catkey: 'Daily', desc: 'Journal Posting', name: 'Journal Posting', handler: function(){plfState.LaunchActivity('Journal Posting','Journal Posting', 'Ledger', 'glpost', 'glpost_main',false,'','',true);}}]},"
                         + "{d: 'Enquiries', img: 'enquiry.png', k: 'Enquiries', store:[{catkey: 'Enquiries', desc: 'Ledger Enquiry', name: 'Ledger Enquiry', handler: function(){plfState.LaunchActivity('Ledger Enquiry','Ledger Enquiry', 'Ledger', 'glenq', 'glenq_main',true,'','',true);}}]}]",
                         SiteClient.SignIn(_site, "alice").Get("RVWRTQS_CONTENT=categorymenu"));

            // no category file for the login language: no categories
            var otherLanguage = new SiteClient(_site);
            // This start uses RVWRTQS_LANG=2 instead of the 1 that SignIn sends.
            otherLanguage.Get("RVWRTQS_OPR=session&RVWRTQS_REQTYPE=start&RVWRTQS_LANG=2&RVWRTQS_REQUSER=alice");
            Assert.Equal("[]", otherLanguage.Get("RVWRTQS_CONTENT=categorymenu"));
        }
    }
}
