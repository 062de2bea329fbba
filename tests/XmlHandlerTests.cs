/*
 * Exercises XmlHandler with NUnit, each test opening a fresh people file in a temporary folder
 * that is made once per fixture and deleted with all its contents at the end. Most tests build
 * records with NewPeople and compare results as a comma-joined name list from Names, so expected
 * strings follow the order of calls traced step by step. The save and reload tests pass their body
 * to RunInRequest, which creates an ASP.NET application host and runs the job there through
 * AspNetHost.Run, so Commit, RollBack and changing File happen while HttpContext.Current is set.
 */
using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using NUnit.Framework;

namespace zendaVel.Xml.Tests
{
  // Runs a job inside the ASP.NET application domain, with a request's HttpContext, as a web application does.
  public class AspNetHost : MarshalByRefObject
  {
    /// <summary>
    /// Sets HttpContext.Current to a context over an empty worker request whose output is
    /// discarded, runs the job on the given file and returns its string; the finally clears the
    /// context even when the job throws, so it never outlives the job.
    /// </summary>
    public string Run(Func<string, string> pJob, string pFile)
    {
      HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
      try
      {
        return pJob(pFile);
      }
      finally
      {
        HttpContext.Current = null;
      }
    }
  }

  [TestFixture]
  public class XmlHandlerTests
  {
    private string _Folder;
    /// <summary>
    /// Numbers the files within _Folder, so each NewFile call in a fixture run gets an unused name
    /// such as people1.xml, then people2.xml.
    /// </summary>
    private int _FileCount;

    #region "Helpers"
    [OneTimeSetUp]
    public void CreateFolder()
    {
      // A GUID in N format gives each fixture run its own folder, so a file left by an earlier run
      // can never be read as an existing one.
      _Folder = Path.Combine(Path.GetTempPath(), "zendaVel.Xml.Tests." + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(_Folder);
    }
    [OneTimeTearDown]
    public void DeleteFolder()
    {
      Directory.Delete(_Folder, true);
    }
    private string NewFile()
    {
      _FileCount++;
      // Only builds a path; the file does not exist until XmlHandler creates it or a test writes
      // it.
      return Path.Combine(_Folder, "people" + _FileCount + ".xml");
    }
    private static XmlHandler OpenPeople(string pFile)
    {
      // Passing true lets a missing file be created, which
      // OpenCreatesMissingFileAndReadsExistingOne relies on.
      return new XmlHandler(pFile, true, "people", "person", "Name", "Age");
    }
    private XmlHandler NewPeople(params string[] pNames)
    {
      XmlHandler vPeople = OpenPeople(NewFile());
      // Ages follow position: NewPeople("Ann", "Bob") adds Ann with "20" and Bob with "21", as
      // strings.
      for (int i = 0; i < pNames.Length; i++)
        vPeople.Add(pNames[i], (20 + i).ToString());
      return vPeople;
    }
    private static string Names(DataTable pDT)
    {
      string vNames = "";
      for (int i = 0; i < pDT.Rows.Count; i++)
        vNames += (i > 0 ? "," : "") + pDT.Rows[i]["Name"];
      return vNames;
    }
    private static string Names(XmlHandler pPeople)
    {
      return Names(pPeople.SelectAsDataTable());
    }
    private static string RunInRequest(Func<string, string> pJob, string pFile)
    {
      // The trailing separator is trimmed first because GetDirectoryName of a path ending in one
      // returns the folder itself rather than its parent.
      string vSite = Path.GetDirectoryName(TestContext.CurrentContext.TestDirectory.TrimEnd('/', '\\'));
      // CreateApplicationHost makes a new application domain and returns a proxy to an AspNetHost
      // in it, which is possible because AspNetHost derives from MarshalByRefObject.
      AspNetHost vHost = (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", vSite);
      return vHost.Run(pJob, pFile);
    }
    #endregion

    #region "1. Open or create"
    [Test]
    public void OpenCreatesMissingFileAndReadsExistingOne()
    {
      string vFile = NewFile();
      XmlHandler vPeople = OpenPeople(vFile);
      // A newly created file holds only an empty root element and opens with no records.
      Assert.That(System.IO.File.ReadAllText(vFile), Does.Match("^<people>\\s*</people>"));
      Assert.That(vPeople.RecordCount, Is.EqualTo(0));

      System.IO.File.WriteAllText(vFile, "<people><person><Name>Ann</Name><Age>30</Age></person></people>");
      // This overload reads the root and record names from a sample structure, as the next
      // assertion checks.
      XmlHandler vFromStructure = new XmlHandler(vFile, false, "<people><person><Name/><Age/></person></people>");
      // Age is typed as int here, so row 0 gives the number 30 rather than the string.
      XmlHandler vTyped = new XmlHandler(vFile, false, "people", "person", new string[] { "Name", "Age" }, new Type[] { typeof(string), typeof(int) });
      Assert.That(vFromStructure.RootElement + "/" + vFromStructure.SubRootElement, Is.EqualTo("people/person"));
      Assert.That(Names(vFromStructure), Is.EqualTo("Ann"));
      Assert.That(vTyped[0]["Age"], Is.EqualTo(30));
    }
    [Test]
    public void OpenRefusesWrongFileOrStructure()
    {
      string vFile = NewFile();
      // Expected refusals: a non-.xml extension, a missing file with create set to false, no
      // fields, and a structure with two kinds of record.
      Assert.Throws<Exception>(() => new XmlHandler(Path.ChangeExtension(vFile, ".txt"), true, "people", "person", "Name"));
      Assert.Throws<Exception>(() => new XmlHandler(vFile, false, "people", "person", "Name"));
      Assert.Throws<Exception>(() => new XmlHandler(vFile, true, "people", "person"));
      Assert.Throws<Exception>(() => new XmlHandler(vFile, true, "<people><person><Name/></person><pet><Kind/></pet></people>"));

      System.IO.File.WriteAllText(vFile, "<people><person><Name>Ann</Name><Age>30</Age></person></people>");
      // Against an existing file, a different root, record name, field count or field name is
      // refused.
      Assert.Throws<Exception>(() => new XmlHandler(vFile, false, "staff", "person", "Name", "Age"));
      Assert.Throws<Exception>(() => new XmlHandler(vFile, false, "people", "member", "Name", "Age"));
      Assert.Throws<Exception>(() => new XmlHandler(vFile, false, "people", "person", "Name"));
      Assert.Throws<Exception>(() => new XmlHandler(vFile, false, "people", "person", "Name", "Years"));
    }
    #endregion

    #region "2. Add"
    [Test]
    public void AddTakesValuesFieldsRowsTablesAndXml()
    {
      XmlHandler vPeople = NewPeople("Ann");
      XmlHandler vOthers = NewPeople("Dan", "Eve");
      XmlDocument vDoc = new XmlDocument();
      vDoc.LoadXml("<person><Name>Fay</Name><Age>25</Age></person>");

      // Values are matched to the named fields, not to their order, so Bob gets "40".
      vPeople.Add(new string[] { "Age", "Name" }, new object[] { "40", "Bob" });
      // vOthers holds Dan and Eve: row 0 adds Dan, the whole table adds Dan and Eve, and Select(1,
      // 1) adds Eve alone.
      vPeople.Add(vOthers[0]);
      vPeople.Add(vOthers.SelectAsDataTable());
      vPeople.Add(vOthers.Select(1, 1));
      vPeople.Add(vDoc.DocumentElement);
      vPeople.AddXml("<person><Name>Gil</Name><Age>26</Age></person>");
      Assert.That(Names(vPeople), Is.EqualTo("Ann,Bob,Dan,Dan,Eve,Eve,Fay,Gil"));
      // Age stays the string "40" because no column types were set.
      Assert.That(vPeople[1]["Age"], Is.EqualTo("40"));
    }
    [Test]
    public void AddRefusesWrongNumberOfValuesOrFields()
    {
      XmlHandler vPeople = NewPeople();
      // Too few values, values not matching their fields, fields out of order and a missing field
      // are each refused, and none leaves a record behind.
      Assert.Throws<Exception>(() => vPeople.Add("Ann"));
      Assert.Throws<Exception>(() => vPeople.Add(new string[] { "Name", "Age" }, new object[] { "Ann" }));
      Assert.Throws<Exception>(() => vPeople.AddXml("<person><Age>30</Age><Name>Ann</Name></person>"));
      Assert.Throws<Exception>(() => vPeople.AddXml("<person><Name>Ann</Name></person>"));
      Assert.That(vPeople.RecordCount, Is.EqualTo(0));
    }
    #endregion

    #region "3. Insert"
    [Test]
    public void InsertPutsRecordsAtPosition()
    {
      XmlHandler vPeople = NewPeople("Ann", "Bob");
      XmlHandler vOthers = NewPeople("Dan");
      XmlDocument vDoc = new XmlDocument();
      vDoc.LoadXml("<person><Name>Eve</Name><Age>25</Age></person>");

      // Trace: Ann,Bob becomes Ann,Cid,Bob, then Dan,Ann,Cid,Bob, then Dan,Ann,Eve,Cid,Bob;
      // position 5 equals the count, so Fay is appended.
      vPeople.Insert(1, "Cid", "30");
      vPeople.Insert(0, vOthers[0]);
      vPeople.Insert(2, vDoc.DocumentElement);
      vPeople.InsertXML(5, "<person><Name>Fay</Name><Age>26</Age></person>");
      Assert.That(Names(vPeople), Is.EqualTo("Dan,Ann,Eve,Cid,Bob,Fay"));
      Assert.Throws<Exception>(() => vPeople.Insert(0, "Gil"));
    }
    #endregion

    #region "4. Update"
    [Test]
    public void UpdateChangesRecordsByIndexOrCondition()
    {
      XmlHandler vPeople = NewPeople("Ann", "Bob", "Cid", "Dan", "Eve");
      XmlHandler vOthers = NewPeople("Fay");
      XmlDocument vDoc = new XmlDocument();
      vDoc.LoadXml("<person><Name>Gil</Name><Age>50</Age></person>");

      vPeople.Update(0, "Al", "1");
      vPeople.Update(1, new string[] { "Name" }, new object[] { "Bo" });
      vPeople.Update(2, vOthers[0]);
      vPeople.Update(3, vDoc.DocumentElement);
      vPeople.UpdateXml(4, "<person><Name>Ed</Name><Age>5</Age></person>");
      Assert.That(Names(vPeople), Is.EqualTo("Al,Bo,Fay,Gil,Ed"));

      // The condition uses DataTable filter syntax: Al matches LIKE 'A%' and Ed matches by name,
      // so records 0 and 4 become Old aged "99".
      vPeople.Update("Name LIKE 'A%' OR Name = 'Ed'", new string[] { "Name", "Age" }, new object[] { "Old", "99" });
      vPeople.Update("Name = 'Bo'", "Age", "7");
      Assert.That(Names(vPeople), Is.EqualTo("Old,Bo,Fay,Gil,Old"));
      Assert.That(vPeople[4]["Age"] + "," + vPeople[1]["Age"], Is.EqualTo("99,7"));
      // Too few values, and more values than named fields, are refused.
      Assert.Throws<Exception>(() => vPeople.Update(0, "Al"));
      Assert.Throws<Exception>(() => vPeople.Update("Name = 'Bo'", new string[] { "Name" }, new object[] { "X", "Y" }));
    }
    #endregion

    #region "5. Delete"
    [Test]
    public void DeleteRemovesByIndexConditionOrAll()
    {
      XmlHandler vPeople = NewPeople("Ann", "Bob", "Cid", "Dan", "Eve", "Fay");
      // After Ann is removed only indices 0 to 4 remain, so Delete(5) and Delete(-1) fall outside
      // and the expected list shows that they throw nothing and remove nothing.
      vPeople.Delete(0);
      vPeople.Delete(5);
      vPeople.Delete(-1);
      Assert.That(Names(vPeople), Is.EqualTo("Bob,Cid,Dan,Eve,Fay"));

      vPeople.Delete("Name IN ('Bob', 'Dan', 'Eve')");
      Assert.That(Names(vPeople), Is.EqualTo("Cid,Fay"));
      vPeople.DeleteAll();
      Assert.That(vPeople.RecordCount, Is.EqualTo(0));
    }
    #endregion

    #region "6. Select"
    [Test]
    public void SelectReturnsAllAPageOrFiltered()
    {
      XmlHandler vPeople = NewPeople("Ann", "Bob", "Cid", "Dan");
      Assert.That(Names(vPeople.SelectAsDataset().Tables[0]), Is.EqualTo("Ann,Bob,Cid,Dan"));
      // Arguments are start index and count: (1, 2) gives Bob and Cid, while (3, 5) reaches past
      // the end and gives only Dan.
      Assert.That(Names(vPeople.SelectAsDataTable(1, 2)), Is.EqualTo("Bob,Cid"));
      Assert.That(Names(vPeople.SelectAsDataset(3, 5).Tables[0]), Is.EqualTo("Dan"));
      // String comparison: "Bob" sorts after "B" but "Ann" does not.
      Assert.That(Names(vPeople.Select("Name > 'B'").Tables[0]), Is.EqualTo("Bob,Cid,Dan"));
      Assert.That(vPeople.SelectAsXml("Name = 'Cid'"), Does.Contain("<Name>Cid</Name>").And.Not.Contain("Ann"));
      Assert.That(vPeople.SelectAsXml(0, 1), Does.Contain("<Name>Ann</Name>").And.Not.Contain("Bob"));
      Assert.That(vPeople.SelectAsXml(), Does.StartWith("<people>").And.Contain("<Name>Dan</Name>"));

      // A negative start or a negative count is refused.
      Assert.Throws<Exception>(() => vPeople.SelectAsDataTable(-1, 2));
      Assert.Throws<Exception>(() => vPeople.SelectAsDataTable(0, -2));
    }
    #endregion

    #region "7. Find"
    [Test]
    public void FindGivesIndexOfFirstMatchOrMinusOne()
    {
      XmlHandler vPeople = NewPeople("Ann", "Bob", "Bob");
      // Two Bobs match; the index of the first is returned.
      Assert.That(vPeople.Find("Name = 'Bob'"), Is.EqualTo(1));
      Assert.That(vPeople.Find("Name = 'Zed'"), Is.EqualTo(-1));
    }
    #endregion

    #region "8. Key field"
    [Test]
    public void KeyFieldRefusesDuplicatesUntilRemoved()
    {
      XmlHandler vPeople = NewPeople("Ann", "Bob");
      vPeople.SetKeyField("Name");
      // Age becomes int, so the duplicate Ann below is passed with a number and only the key can
      // refuse it, with the System.Data unique-constraint exception.
      vPeople.SetDataType(typeof(string), typeof(int));
      Assert.Throws<ConstraintException>(() => vPeople.Add("Ann", 1));

      vPeople.RemoveKeyField();
      vPeople.Add("Ann", 1);
      Assert.That(vPeople.RecordCount, Is.EqualTo(3));
    }
    #endregion

    #region "9. Auto-increment"
    [Test]
    public void AutoIncrementNumbersNewRecords()
    {
      XmlHandler vPeople = new XmlHandler(NewFile(), true, "people", "person", new string[] { "Id", "Name" }, new Type[] { typeof(int), typeof(string) });
      vPeople.Add(7, "Ann");
      vPeople.Add(3, "Bob");
      // Ann has Id 7 and Bob Id 3, so numbering continues after the largest: Cid gets 8, Dan
      // inserted at 0 gets 9, and Eve, given without an Id, gets 10; the order is then
      // Dan,Ann,Bob,Cid,Eve.
      vPeople.SetAutoIncrement("Id");
      vPeople.Add("Cid");
      vPeople.Insert(0, "Dan");
      vPeople.AddXml("<person><Name>Eve</Name></person>");
      Assert.That(vPeople[3]["Id"] + "," + vPeople[0]["Id"] + "," + vPeople[4]["Id"], Is.EqualTo("8,9,10"));
      // While auto-increment is on, supplying the Id as well is refused.
      Assert.Throws<Exception>(() => vPeople.Add(11, "Fay"));

      // Seed 100 and step 10 give Gil 100 and Hal 110 at indices 5 and 6.
      vPeople.SetAutoIncrement("Id", 100, 10);
      vPeople.Add("Gil");
      vPeople.Add("Hal");
      Assert.That(vPeople[5]["Id"] + "," + vPeople[6]["Id"], Is.EqualTo("100,110"));

      vPeople.RemoveAutoIncrement("Id");
      // With auto-increment off, the Id must be given again, so one value is too few.
      Assert.Throws<Exception>(() => vPeople.Add("Ivy"));
      vPeople.SetAutoIncrement("Id");
      // Without a field name auto-increment is also turned off; eight records in all follow.
      vPeople.RemoveAutoIncrement();
      vPeople.Add(1, "Ivy");
      Assert.That(vPeople.RecordCount, Is.EqualTo(8));
    }
    #endregion

    #region "10. Column types"
    [Test]
    public void SetDataTypeConvertsRows()
    {
      XmlHandler vPeople = NewPeople("Ann");
      vPeople.SetDataType(typeof(string), typeof(int));
      // "20" becomes the number 20, so the filter compares numerically; as strings "20" would sort
      // before "9" and the find would fail.
      Assert.That(vPeople[0]["Age"], Is.EqualTo(20));
      Assert.That(vPeople.Find("Age > 9"), Is.EqualTo(0));
      // One type for two fields is refused.
      Assert.Throws<Exception>(() => vPeople.SetDataType(typeof(string)));
    }
    #endregion

    #region "11. Save and reload"
    [Test]
    public void CommitWritesFileThatReopensWithSameRecords()
    {
      string vNames = RunInRequest(pFile =>
      {
        XmlHandler vPeople = OpenPeople(pFile);
        vPeople.Add("Ann", "30");
        vPeople.Add("Bob", "40");
        vPeople.Commit();
        // A second handler on the same file sees the committed records.
        return Names(OpenPeople(pFile));
      }, NewFile());
      Assert.That(vNames, Is.EqualTo("Ann,Bob"));
    }
    [Test]
    public void RollBackGivesExactlyTheCommittedRecords()
    {
      string vNames = RunInRequest(pFile =>
      {
        XmlHandler vPeople = OpenPeople(pFile);
        vPeople.Add("Ann", "30");
        vPeople.Add("Eve", "31");
        vPeople.Commit();
        vPeople.Add("Unsaved", "1");
        vPeople.Delete(0);
        // Both the unsaved add and the delete of Ann are undone, leaving exactly the committed
        // pair.
        vPeople.RollBack();
        return Names(vPeople);
      }, NewFile());
      Assert.That(vNames, Is.EqualTo("Ann,Eve"));
    }
    [Test]
    public void SettingFileCommitsThenOpensOtherFile()
    {
      string vFirst = NewFile();
      System.IO.File.WriteAllText(vFirst, "<people><person><Name>Ann</Name><Age>30</Age></person></people>");
      string vNames = RunInRequest(pFile =>
      {
        XmlHandler vPeople = OpenPeople(pFile);
        vPeople.Add("Bob", "40");
        // Setting File commits Bob to the first file, then the handler holds a new file, for
        // example people3b.xml, so only Cid is in it.
        vPeople.File = pFile.Replace(".xml", "b.xml");
        vPeople.Add("Cid", "50");
        return Names(OpenPeople(pFile)) + "|" + Names(vPeople);
      }, vFirst);
      Assert.That(vNames, Is.EqualTo("Ann,Bob|Cid"));
    }
    #endregion

    #region "13. Static helpers"
    [Test]
    public void StaticHelpers()
    {
      // The root name becomes the DataSetName and the record name the table name.
      DataSet vDS = XmlHandler.ConvertXMLToDataSet("<people><person><Name>Ann</Name></person></people>");
      Assert.That(vDS.DataSetName + "/" + vDS.Tables[0].TableName + "/" + vDS.Tables[0].Rows[0]["Name"], Is.EqualTo("people/person/Ann"));
      // <, > and & are escaped and each newline becomes <br/>.
      Assert.That(XmlHandler.ConvertRawXMLToShowHTML("<a>&</a>\n"), Is.EqualTo("&lt;a&gt;&amp;&lt;/a&gt;<br/>"));
      // The upper bound is excluded, so 5 to 8 yields 5, 6 or 7.
      Assert.That(XmlHandler.RandomNumber(5, 8), Is.InRange(5, 7));
      // False gives upper-case letters and true lower-case, twelve each.
      Assert.That(XmlHandler.RandomString(12, false), Does.Match("^[A-Z]{12}$"));
      Assert.That(XmlHandler.RandomString(12, true), Does.Match("^[a-z]{12}$"));
    }
    #endregion
  }
}
