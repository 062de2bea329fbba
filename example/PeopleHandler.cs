using System;
using System.Web;

namespace zendaVel.Xml.Example
{
  // people.axd?name=Ann&age=30 adds Ann to people.xml and commits; every request then writes all the people.
  public class PeopleHandler : IHttpHandler
  {
    public bool IsReusable
    {
      get
      {
        return false;
      }
    }
    public void ProcessRequest(HttpContext pContext)
    {
      // Passing true creates people.xml when it is missing, so the first request works on an empty
      // list.
      XmlHandler vPeople = new XmlHandler(pContext.Server.MapPath("~/people.xml"), true, "people", "person", "Name", "Age");
      string vName = pContext.Request.QueryString["name"];
      // Without a name nothing is added or written, and the request only lists the people.
      if (!String.IsNullOrEmpty(vName))
      {
        vPeople.Add(vName, pContext.Request.QueryString["age"]);
        vPeople.Commit();
      }
      pContext.Response.Write(vPeople.SelectAsXml());
    }
  }
}
