<%@ WebHandler Language="C#" Class="RVW_Web_Client" %>
// The host's part of the runtime's web client handler, and no more: RVWRTQS_* query parameters to
// PlfAactionHandler.ProcessRequest, then its content (bytes as binary), content type and attachment name.
using System.Web;
using System.Web.SessionState;
using Norvano.VW.Plf.Web.Core;

public class RVW_Web_Client : IHttpHandler, IRequiresSessionState
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        var query = context.Request.QueryString;
        var handler = new PlfAactionHandler();
        handler.ProcessRequest(query["RVWRTQS_CLIENT"], query["RVWRTQS_UIID"], query["RVWRTQS_CONTENT"], query["RVWRTQS_REQTYPE"],
                               query["RVWRTQS_OPR"], query["RVWRTQS_ENV"], query["RVWRTQS_LANG"]);

        context.Response.ContentType = handler.GetResponseContentType();
        if (!string.IsNullOrEmpty(handler.GetAttachmentName()))
            context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + handler.GetAttachmentName() + "\"");

        object content = handler.GetResponseContent();
        if (content is byte[])
            context.Response.BinaryWrite((byte[])content);
        else
            context.Response.Write(content);
    }
}
