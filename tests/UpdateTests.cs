using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ApplicationUpdate.Tests
{
    // Drives the site that start.sh serves; each test gives the SQL Server stand-in's databases their releases.
    public class UpdateTests
    {
        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        /// <summary>
        /// The site's own dbCredential.xml gives the copy target (the first apppath) and the folder
        /// of the Result.txt log (the first txtpath), so the tests look where the site writes.
        /// </summary>
        private static readonly XDocument Credential = XDocument.Load(Path.Combine(Root, "src", "dbCredential.xml"));
        private static readonly string AppPath = Credential.Descendants("apppath").First().Value.Trim();
        private static readonly string ResultTxt = Path.Combine(Credential.Descendants("txtpath").First().Value.Trim(), "Result.txt");
        /// <summary>
        /// The port comes from WEB_PORT and defaults to 8080; the long timeout leaves room for a
        /// full update postback.
        /// </summary>
        private readonly HttpClient client = new HttpClient
        {
            BaseAddress = new Uri("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("WEB_PORT") ?? "8080") + "/"),
            Timeout = TimeSpan.FromMinutes(5)
        };

        [Fact]
        public async Task OpeningThePageLogsClearsAndListsTheVersions()
        {
            Release("");
            Directory.CreateDirectory(Site("TempSave/GUI"));
            Directory.CreateDirectory(Site("RemoteSql"));
            File.WriteAllText(Site("RemoteSql/myScript.sql"), "old");
            // The log is read before the request, so the assertion below checks only the text that
            // the page load appends, here a CRLF and one line.
            string before = File.Exists(ResultTxt) ? File.ReadAllText(ResultTxt) : "";

            string page = await client.GetStringAsync("Default.aspx");

            Assert.Equal(before + "\r\nEnter On Update Process", File.ReadAllText(ResultTxt));
            Assert.False(Directory.Exists(Site("TempSave")));
            Assert.False(File.Exists(Site("RemoteSql/myScript.sql")));
            Assert.Contains("Release 1 (2026-01-15)", page);
            Assert.Contains("Release 2 (2026-06-01)", page);
            Assert.Contains("id=\"lb_verAvailable\">2<", page);
            Assert.Contains("class=\"clientversionno\">1<", page);
        }

        [Fact]
        public async Task UpdateRunsTheScriptsCopiesTheFilesAndMovesTheVersion()
        {
            // The GO line splits the script into two batches, and Zip packs one entry, Plugin.dll
            // holding "plugin", as release 2's DLL package.
            Release("CREATE TABLE Notes (Note TEXT);\r\nGO\r\nINSERT INTO Notes VALUES ('two');", Zip("Plugin.dll", "plugin"));

            string page = await Update();

            Assert.Contains("alert('Update Successfully Completed..!!!')", page);
            Assert.Contains("class=\"clientversionno\">2<", page);
            Assert.Equal(2L, Sql("gs_new", "SELECT clientversionno FROM Client"));
            Assert.Equal("two", Sql("gs_new", "SELECT Note FROM Notes"));
            Assert.Contains("INSERT INTO Notes", File.ReadAllText(Site("RemoteSql/myScript.sql")));
            string copy = Path.Combine(AppPath, "GUI", "Home.html");
            Assert.Equal("<h1>Release 2</h1>", File.ReadAllText(copy));
            Assert.True(new FileInfo(copy).IsReadOnly);
            // The package is unpacked under TempSave/Bin and the downloaded Plugin.zip is no
            // longer there.
            Assert.Equal("plugin", File.ReadAllText(Site("TempSave/Bin/Plugin.dll")));
            Assert.False(File.Exists(Site("TempSave/Bin/Plugin.zip")));
        }

        [Fact]
        public async Task AFailingScriptIsRolledBackAndNothingIsCopied()
        {
            Release("CREATE TABLE Notes (Note TEXT);\r\nGO\r\nINSERT INTO Missing VALUES (1);");

            string page = await Update();

            int scriptError = page.IndexOf("alert('Error On Script plz....Contact On Contoso Support')");
            // IndexOf gives -1 for a missing alert, so the range 0 to the index of the general
            // alert holds only if the script alert is shown and comes before that alert.
            Assert.InRange(scriptError, 0, page.IndexOf("alert('Contact on Contoso Support Some Problem on Updation..!!!')"));
            AssertNothingApplied();
            Assert.Contains("class=\"clientversionno\">1<", page);
        }

        [Fact]
        public async Task ABrokenDllPackageStopsTheUpdate()
        {
            // Three bytes are not a zip archive, so unpacking the DLL package fails.
            Release("CREATE TABLE Notes (Note TEXT);", new byte[] { 1, 2, 3 });

            await Update();

            Assert.Contains("Error on downloading Dll", File.ReadAllText(ResultTxt));
            AssertNothingApplied();
        }

        [Theory]
        [InlineData("gs_new", "Usp_Scriptinsert")]
        [InlineData("Vps", "USP_GuiData")]
        public async Task AFailingStepStopsTheUpdateAndSaysWhy(string database, string procedure)
        {
            Release("CREATE TABLE Notes (Note TEXT);");
            Sql(database, "UPDATE Procedures SET Name = 'Broken' WHERE Name = @name", ("@name", procedure));
            try
            {
                string page = await Update();

                Assert.Contains("alert('Could not find stored procedure \\u0027[" + procedure + "]", page);
                AssertNothingApplied();
            }
            finally
            {
                Sql(database, "UPDATE Procedures SET Name = @name WHERE Name = 'Broken'", ("@name", procedure));
            }
        }

        [Fact]
        public async Task AFileThatCannotBeCopiedKeepsTheVersion()
        {
            Release("CREATE TABLE Notes (Note TEXT);");
            Directory.CreateDirectory(AppPath);
            // A plain file named GUI sits where the copy needs a folder, so copying the release's
            // file fails.
            File.WriteAllText(Path.Combine(AppPath, "GUI"), "");

            string page = await Update();

            Assert.Contains("alert('Contact on Contoso Support Some Problem on Updation..!!!')", page);
            Assert.Equal(1L, Sql("gs_new", "SELECT clientversionno FROM Client"));
        }

        // Release 3 brings no files: the page load before its update drops the file table of release 2.
        [Fact]
        public async Task AReleaseWithoutFilesAfterAnotherStillUpdates()
        {
            Release("CREATE TABLE Notes (Note TEXT);");
            await Update();
            // Release 3 goes in after the first update, so the second update moves the client from
            // 2 to 3.
            Sql("Vps", "INSERT INTO Releases VALUES (3, '2026-09-01', 'INSERT INTO Notes VALUES (''three'');')");

            string page = await Update();

            Assert.Contains("alert('Update Successfully Completed..!!!')", page);
            Assert.Equal(3L, Sql("gs_new", "SELECT clientversionno FROM Client"));
        }

        [Fact]
        public async Task AFailingRemoteProcedureShowsTheErrorPage()
        {
            Release("");
            Sql("Vps", "UPDATE Procedures SET Name = 'Broken' WHERE Name = 'USP_GetAllVersionNo'");
            try
            {
                var response = await client.GetAsync("Default.aspx");

                // After redirects, RequestMessage is the last request made, so its path shows
                // where the site sent the browser.
                Assert.Equal("/Error.aspx", response.RequestMessage.RequestUri.AbsolutePath);
                Assert.Contains("an error occurred", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                Sql("Vps", "UPDATE Procedures SET Name = 'USP_GetAllVersionNo' WHERE Name = 'Broken'");
            }
        }

        // The client at release 1; the remote with releases 1 and 2, release 2 with this script, a file and the DLL package.
        private static void Release(string script, byte[] dll = null)
        {
            // A null dll becomes DBNull in Sql, so the WHERE clause leaves DllData empty; release
            // 1 has an empty script.
            Sql("Vps", "DELETE FROM Releases; DELETE FROM GuiData; DELETE FROM DllData;"
                + " INSERT INTO Releases VALUES (1, '2026-01-15', ''), (2, '2026-06-01', @script);"
                + " INSERT INTO GuiData VALUES (2, CAST('<h1>Release 2</h1>' AS BLOB), '/GUI/', 'Home.html');"
                + " INSERT INTO DllData SELECT @dll, '/Bin/', 'Plugin.zip' WHERE @dll IS NOT NULL",
                ("@script", script), ("@dll", dll));
            // The client goes back to version 1 with no saved scripts and no Notes table.
            Sql("gs_new", "DELETE FROM Scripts; UPDATE Client SET clientversionno = 1; DROP TABLE IF EXISTS Notes");
            if (Directory.Exists(AppPath))
            {
                Directory.Delete(AppPath, true);
            }
        }

        private static void AssertNothingApplied()
        {
            // Notes exists only if a release script ran, so a count of 0 shows that nothing was
            // applied.
            Assert.Equal(0L, Sql("gs_new", "SELECT COUNT(*) FROM sqlite_master WHERE name = 'Notes'"));
            Assert.False(Directory.Exists(Path.Combine(AppPath, "GUI")));
            Assert.Equal(1L, Sql("gs_new", "SELECT clientversionno FROM Client"));
        }

        private async Task<string> Update()
        {
            string page = await client.GetStringAsync("Default.aspx");
            // The regex reads only hidden inputs whose name comes before their value, which carry
            // the page state; setting __EVENTTARGET to lnkbtn_Update makes the post act as a click
            // on the update link.
            var fields = Regex.Matches(page, "<input type=\"hidden\"[^>]* name=\"([^\"]*)\"[^>]* value=\"([^\"]*)\"")
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            fields["__EVENTTARGET"] = "lnkbtn_Update";
            var response = await client.PostAsync("Default.aspx", new FormUrlEncodedContent(fields));
            return await response.Content.ReadAsStringAsync();
        }

        private static object Sql(string database, string sql, params (string Name, object Value)[] parameters)
        {
            // Mode=ReadWrite makes a missing database file an error instead of creating an empty
            // one; ExecuteScalar returns the first column of the first row, a long for an integer,
            // or null when no row comes back.
            using (var connection = new SqliteConnection("Mode=ReadWrite;Data Source=" + Path.Combine(Root, "stubs", "SqlServer", database + ".db")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                }
                return command.ExecuteScalar();
            }
        }

        private static byte[] Zip(string name, string text)
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream open, and disposing the archive writes its central
            // directory, so the bytes are read only after both using blocks end.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
            return stream.ToArray();
        }

        private static string Site(string path)
        {
            return Path.Combine(Root, "src", path);
        }

        private static string FindRoot(string folder)
        {
            // Walks up from the test binaries to the nearest folder holding start.sh; with none
            // above, GetDirectoryName gives null at the top and the next call throws.
            return File.Exists(Path.Combine(folder, "start.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }
    }
}
