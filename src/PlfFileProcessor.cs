/*
 * Stores, deletes and returns files held for a control, keeping only the bare file name as the
 * control's value. Upload writes the first posted file into the store folder. Remove and download
 * find the file again by joining that value with the store folder, so they find it only when given
 * the same localPath as the upload. A null result means there was no posted file, no control value
 * or no file on disk.
 */
using System;
using System.IO;
using System.Web;
using Norvano.VW.RT.Web.Controls;

namespace Norvano.VW.Plf.Web.Core
{
    public partial class PlfFileProcessor
    {
        /// <summary>Saves the posted file in the store folder and records its name as the control's value.</summary>
        private object UploadInputFile(IControl control, string controlName, string view, string rowNo, string a_view, string mode, string localPath)
        {
            HttpFileCollection postedFiles = HttpContext.Current.Request.Files;
            if (postedFiles.Count == 0 || String.IsNullOrEmpty(postedFiles[0].FileName))
                return null;

            string storeFolder = GetStoreFolder(localPath);
            Directory.CreateDirectory(storeFolder);
            // GetFileName drops any client directory part, e.g. C:\in\a.csv gives a.csv, so the
            // file lands directly in the store folder.
            string fileName = Path.GetFileName(postedFiles[0].FileName);
            postedFiles[0].SaveAs(Path.Combine(storeFolder, fileName));
            control.SetControlValue(controlName, fileName);
            return "{success:'File uploaded successfully',code:'200',file:'" + fileName + "'}";
        }

        /// <summary>Deletes the file that the control's value names and clears the value.</summary>
        private object RemoveRequestedFile(IControl control, string controlName, string view, string rowNo, string a_view, string mode, string localPath, out string responseParams)
        {
            // An out parameter must be assigned before the early return, so it starts empty.
            responseParams = string.Empty;
            string filePath = GetStoredFile(control, controlName, localPath);
            if (filePath == null)
                return null;

            File.Delete(filePath);
            control.SetControlValue(controlName, string.Empty);
            return "{success:'File deleted successfully',code:'200',file:''}";
        }

        /// <summary>Returns the bytes of the file that the control's value names; responseParams is "contentType|fileName".</summary>
        private object DownloadInputFile(IControl control, string controlName, string view, string rowNo, string a_view, string mode, string localPath, out string responseParams)
        {
            responseParams = string.Empty;
            string filePath = GetStoredFile(control, controlName, localPath);
            if (filePath == null)
                return null;

            // Example: a stored file r.pdf gives GetContentType(".pdf") followed by "|r.pdf".
            responseParams = GetContentType(Path.GetExtension(filePath)) + "|" + Path.GetFileName(filePath);
            return File.ReadAllBytes(filePath);
        }

        private string GetStoreFolder(string localPath)
        {
            // A non-empty localPath is taken relative to the site root, e.g. uploads maps to the
            // site's uploads folder; otherwise files go under PLF_DATA/Files, or
            // PLF_DATA/segmentationName/Files when segmentationName is set.
            if (!String.IsNullOrEmpty(localPath))
                return HttpContext.Current.Server.MapPath("~/" + localPath);
            return HttpContext.Current.Server.MapPath(String.IsNullOrEmpty(segmentationName) ? "~/PLF_DATA/Files" : "~/PLF_DATA/" + segmentationName + "/Files");
        }

        private string GetStoredFile(IControl control, string controlName, string localPath)
        {
            string fileName = control.GetControlValue(controlName);
            if (String.IsNullOrEmpty(fileName))
                return null;

            string filePath = Path.Combine(GetStoreFolder(localPath), fileName);
            // A value naming a file that is already gone gives null, as an empty value does.
            return File.Exists(filePath) ? filePath : null;
        }
    }
}
