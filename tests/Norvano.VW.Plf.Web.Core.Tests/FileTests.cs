/*
 * Exercises file controls end to end over HTTP. Each test signs a user in through SiteClient and
 * sends requests built from the shared Control query plus a request type and a control name. The
 * tests share the site collection's SiteFixture, and they use new GUID file names so that files
 * left on disk by other runs or tests don't clash. They check the success and error strings, the
 * content types and headers, and the returned bytes or images.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Norvano.VW.Plf.Web.Core.Tests
{
    [Collection("site")]
    public class FileTests
    {
        /// <summary>
        /// Fixed screen, row, view and mode parameters common to every request; each call appends
        /// RVWRTQS_REQTYPE and RVWRTQS_CN.
        /// </summary>
        private const string Control = "RVWRTQS_OPR=file&RVWRTQS_ACT=soentry&RVWRTQS_ILBO=soentry_main&RVWRTQS_CROW=0&RVWRTQS_SVIEW=1&RVWRTQS_DVIEW=1&RVWRTQS_MODE=edit";
        private readonly SiteFixture _site;

        public FileTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Posts one multipart part named file with the given client file name and returns the
        /// response body as text; query supplies the control name and any store path.
        /// </summary>
        private static string Upload(SiteClient client, string query, string fileName, byte[] bytes)
        {
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(bytes), "file", fileName);
            return client.Send(new HttpRequestMessage(HttpMethod.Post, client.Url + "?" + Control + "&RVWRTQS_REQTYPE=upload&" + query) { Content = form }).Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void UploadedFilesAreViewedAndDownloaded()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            string name = Guid.NewGuid().ToString("N");
            byte[] csv = Encoding.ASCII.GetBytes("no,amount\n1,20\n");
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4 " + name);
            Assert.Equal("{success:'File uploaded successfully',code:'200',file:'" + name + ".csv'}", Upload(alice, "RVWRTQS_CN=sheet", name + ".csv", csv));
            Assert.Equal("{success:'File uploaded successfully',code:'200',file:'" + name + ".pdf'}", Upload(alice, "RVWRTQS_CN=doc&RVWRTQS_STOREPATH=uploads", name + ".pdf", pdf));
            // STOREPATH=uploads puts the file in the uploads folder under the site's web folder
            // instead of the default store folder.
            Assert.True(File.Exists(Path.Combine(SiteFixture.Root, "web", "uploads", name + ".pdf")));

            HttpResponseMessage view = alice.Send(new HttpRequestMessage(HttpMethod.Get, alice.Url + "?" + Control + "&RVWRTQS_REQTYPE=view&RVWRTQS_CN=sheet"));
            Assert.Equal("text/csv", view.Content.Headers.ContentType.MediaType);
            // view returns the bytes inline with no Content-Disposition, unlike download below,
            // which names the file.
            Assert.Null(view.Content.Headers.ContentDisposition);
            Assert.Equal(csv, view.Content.ReadAsByteArrayAsync().Result);

            // The download must repeat STOREPATH=uploads, or the file would be looked for in the
            // default folder.
            HttpResponseMessage download = alice.Send(new HttpRequestMessage(HttpMethod.Get, alice.Url + "?" + Control + "&RVWRTQS_REQTYPE=download&RVWRTQS_CN=doc&RVWRTQS_STOREPATH=uploads"));
            Assert.Equal("application/pdf", download.Content.Headers.ContentType.MediaType);
            Assert.Equal(name + ".pdf", download.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Equal(pdf, download.Content.ReadAsByteArrayAsync().Result);

            // An upload request with an empty body and no file gives the parse error with code
            // 500.
            Assert.Equal("{success:'Unable to parse inputfile/ request',code:'500',file:''}", alice.Post(Control + "&RVWRTQS_REQTYPE=upload&RVWRTQS_CN=none", ""));
        }

        [Fact]
        public void DeletedFileIsNoLongerDownloaded()
        {
            var bob = SiteClient.SignIn(_site, "bob");
            Upload(bob, "RVWRTQS_CN=scan", Guid.NewGuid().ToString("N") + ".png", new byte[] { 1, 2, 3 });
            Assert.Equal("{success:'File deleted successfully',code:'200',file:''}", bob.Get(Control + "&RVWRTQS_REQTYPE=delete&RVWRTQS_CN=scan"));
            // After the delete, the control's value is empty, so download gives the generic error
            // and a second delete gives the parse error.
            Assert.Equal("[500,'Unable to process user request or requested meta data is invalid, please try again.']", bob.Get(Control + "&RVWRTQS_REQTYPE=download&RVWRTQS_CN=scan"));
            Assert.Equal("{success:'Unable to parse inputfile/ request',code:'500',file:''}", bob.Get(Control + "&RVWRTQS_REQTYPE=delete&RVWRTQS_CN=scan"));
        }

        [Fact]
        public void BarcodeIsABase64GifOfTheComputedWidth()
        {
            var alice = SiteClient.SignIn(_site, "alice");
            HttpResponseMessage response = alice.Send(new HttpRequestMessage(HttpMethod.Get, alice.Url + "?" + Control + "&RVWRTQS_REQTYPE=barcode&RVWRTQS_CN=code&RVWRTQS_VAL=ABC123"));
            Assert.Equal("image/gif", response.Content.Headers.ContentType.MediaType);
            // The body is base64 text of a GIF; the six characters of ABC123 give a width of 6 ×
            // 22 + 12 = 144 and a height of 42.
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(response.Content.ReadAsStringAsync().Result))))
                Assert.Equal(new Size(6 * 22 + 12, 42), image.Size);

            // the length asked for sets the width; without a value or the control's value there is no image
            string sized = alice.Get(Control + "&RVWRTQS_REQTYPE=barcode&RVWRTQS_CN=code&RVWRTQS_VAL=A1&RVWRTQS_LENGTH=9");
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(sized))))
                Assert.Equal(10 * 22 + 12, image.Width);
            Assert.Equal("[500,'Unable to process user request or requested meta data is invalid, please try again.']", alice.Get(Control + "&RVWRTQS_REQTYPE=barcode&RVWRTQS_CN=code"));

            // else the control's value: here the name of a file uploaded to it
            Upload(alice, "RVWRTQS_CN=label", "L7.txt", new byte[] { 65 });
            // The stored name L7.txt has six characters, so the image is 144 wide, as for ABC123.
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(alice.Get(Control + "&RVWRTQS_REQTYPE=barcode&RVWRTQS_CN=label")))))
                Assert.Equal(6 * 22 + 12, image.Width);
        }
    }
}
