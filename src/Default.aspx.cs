/*
 * Pulls a newer release from a remote database and applies it to the local installation when the
 * update link is clicked. On first load it clears leftover working files, shows the remote version
 * list and shows the local client's version, whose number is kept in a hidden field and passed to
 * the remote procedures. The click stages SQL scripts into RemoteSql\myScript.sql, and file blobs
 * and extracted archives into TempSave. It then runs the script against the local database in a
 * transaction, copies the staged GUI files into the configured application folder and marks the
 * version on the client. Stages share ViewState["ErrorCheck"], a failure counter checked between
 * them, and Session["MyDataTable"], which carries the file list from staging to copying.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Ionic.Zip;
using System.Data.SqlClient;
using System.Data;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Xml.Linq;

namespace ApplicationUpdate
{
    public partial class Default : System.Web.UI.Page
    {
        /// <summary>
        /// Runs setup only on the first request; postbacks keep the counter, hidden version and
        /// repeaters from view state.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Clears the staged-file list so the copy step can't reuse a table from an earlier
                // visit in the same session.
                Session["MyDataTable"] = null;
                // Each failing stage adds one to this counter, and the click handler moves on only
                // while it is zero. It is restored from view state on postbacks, so only this
                // first load resets it.
                ViewState["ErrorCheck"] = 0;
                // UpdateDataBase runs this file whenever it exists, so a leftover copy is removed
                // here to keep an old script from running when this visit fetches none.
                if (File.Exists(Server.MapPath("RemoteSql\\myScript.sql")))
                {
                    File.Delete(Server.MapPath("RemoteSql\\myScript.sql"));
                }
                string path1 = Server.MapPath("TempSave");
                fileCreationWithError("Enter On Update Process");
                // TempSave is wiped so each staging run starts from an empty folder.
                if (Directory.Exists(Server.MapPath("TempSave")))
                {
                    DeleteDirectory(path1);
                }
                BindAllVersionNo();
                BindCurrentVersionClient();                
            }
        }

        #region Functions for Get Connection
        /// <summary>
        /// Reads the VpsConnection element from dbCredential.xml and appends a connect timeout. The
        /// element must exist, or FirstOrDefault yields null and .Value throws. The connection is
        /// returned unopened; a data adapter's Fill opens and closes it itself.
        /// </summary>
        private SqlConnection getConnectionRemote()
        {
            string constring = "VpsConnection";
            XDocument doc_server = XDocument.Load(HttpContext.Current.Request.MapPath("~/dbCredential.xml"));
            string dataSource_server = doc_server.Descendants(constring).FirstOrDefault().Value.Trim();
            string connection = dataSource_server + ";Connect Timeout=2147483";
            return new SqlConnection(connection);
        }      
        /// <summary>
        /// Same as the remote variant but reads the gs_new element, giving the local database used
        /// by every client-side procedure here.
        /// </summary>
        private SqlConnection getConnectionLocal()
        {
            string constring = "gs_new";
            XDocument doc = XDocument.Load(HttpContext.Current.Request.MapPath("~/dbCredential.xml"));
            string dataSource = doc.Descendants(constring).FirstOrDefault().Value.Trim();
            string connection = dataSource + ";Connect Timeout=2147483";
            return new SqlConnection(connection);
        }
        #endregion
        
        #region Functions for Binding
        /// <summary>
        /// The procedure must return at least two result sets: the first fills the version
        /// repeater, and the first cell of the second, when it has rows, becomes the
        /// available-version label.
        /// </summary>
        private void BindAllVersionNo()
        {         
            SqlConnection con = getConnectionRemote();
            DataSet ds = new DataSet();
            SqlDataAdapter da = new SqlDataAdapter("USP_GetAllVersionNo", con);
            da.SelectCommand.CommandType = System.Data.CommandType.StoredProcedure;
            da.SelectCommand.CommandTimeout = 20000000;
            da.Fill(ds);
            rptr_versionNo.DataSource = ds.Tables[0];
            rptr_versionNo.DataBind();

            if (ds.Tables[1].Rows.Count > 0)
                lb_verAvailable.Text = ds.Tables[1].Rows[0][0].ToString();
        }        
        private void BindCurrentVersionClient()
        {
            SqlConnection con = getConnectionLocal();
            DataTable dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter("USP_GetCurrentVersionNoClient", con);
            da.SelectCommand.CommandType = System.Data.CommandType.StoredProcedure;
            da.SelectCommand.CommandTimeout = 20000000;
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                rptr_clientInfo.DataSource = dt;
                rptr_clientInfo.DataBind();
                hdn_currversion.Value = dt.Rows[0]["clientversionno"].ToString();
            }
        }
        #endregion

        #region Functions for Update Process
        // Insert Values In local From remote.
        private void InsertVersionInLocalFromRemote()
        {         
            // Fetches the remote scripts selected by the client's current version and passes the
            // whole table to the local Usp_Scriptinsert as a table-valued parameter, so its
            // columns must match the local table type.
            SqlConnection con = getConnectionRemote();
            DataTable ds = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter("Usp_allScriptGet", con);
            da.SelectCommand.CommandType = System.Data.CommandType.StoredProcedure;
            da.SelectCommand.Parameters.AddWithValue("@currVersion", hdn_currversion.Value);
            da.SelectCommand.CommandTimeout = 20000000;
            da.Fill(ds);
            // With no rows nothing is inserted and no script file is written, so UpdateDataBase
            // later finds no file and skips.
            if (ds.Rows.Count > 0)
            {
                    // Insert On Local Server
                    SqlConnection clientCon = null;
                    try
                    {
                        clientCon = getConnectionLocal();
                        if (clientCon.State == ConnectionState.Closed)
                            clientCon.Open();
                        SqlCommand comm = new SqlCommand("[Usp_Scriptinsert]", clientCon);
                        comm.CommandType = System.Data.CommandType.StoredProcedure;
                        SqlParameter param = comm.Parameters.Add("@targetudt", SqlDbType.Structured);
                        param.Value = ds;



                        int value;
                        // A scalar of 0 counts as success. Any other value adds to the counter and
                        // queues an alert, but the script file below is still rebuilt.
                        value = (int)comm.ExecuteScalar();
                        if (value == 0)
                        {
                        }
                        else
                        {
                            ViewState["ErrorCheck"] = Convert.ToInt32(ViewState["ErrorCheck"]) + 1;
                            ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('Data Not Transfer...Please Try Again!!!(May be Internet Connection Lost With Server)');", true);
                        }
                        clientCon.Close();

                        // Reached only if the insert didn't throw; the file is built from the
                        // local table, not from ds.
                        WriteInSqlFile();
                    }
                    catch (Exception ex)
                    {
                        ViewState["ErrorCheck"] = Convert.ToInt32(ViewState["ErrorCheck"]) + 1;
                        // The message is JavaScript-encoded so quotes or line breaks in it can't
                        // break the alert string.
                        ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');", true);
                    }
                    finally
                    {
                        if (clientCon != null)
                            clientCon.Close();
                    }                
            }
        }

        /// <summary>
        /// Rebuilds RemoteSql\myScript.sql from the rows of the local Usp_ScriptGET, called without
        /// parameters, creating the folder first if needed.
        /// </summary>
        private void WriteInSqlFile()
        {
            if (!Directory.Exists(Server.MapPath("RemoteSql")))
            {
                Directory.CreateDirectory(Server.MapPath("RemoteSql"));
            }
            SqlConnection con = getConnectionLocal();
            DataTable ds = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter("Usp_ScriptGET", con);
            da.SelectCommand.CommandType = System.Data.CommandType.StoredProcedure;
            da.Fill(ds);
            // fileCreation appends, so without this delete, rows from an earlier run would be
            // written again ahead of the new ones.
            if (File.Exists(Server.MapPath("RemoteSql\\myScript.sql")))
            {
                File.Delete(Server.MapPath("RemoteSql\\myScript.sql"));
            }

            // The procedure's row order fixes the order of statements in the file. With zero rows
            // no file exists afterwards.
            foreach (DataRow dr in ds.Rows)
            {
                fileCreation(dr);
            }
        }
        /// <summary>
        /// Opens the file in append mode for each row and writes a line break before the DATA text.
        /// The file therefore starts with an empty line, and each row begins on its own line.
        /// </summary>
        private void fileCreation(DataRow dr)
        {
            string txtpath = Server.MapPath("RemoteSql\\myScript.sql");
            StreamWriter sw_ = new StreamWriter(txtpath, true);
            sw_.Write("\r\n" + dr["DATA"].ToString());
            sw_.Close();                    
        }

        protected void lnkbtn_Update_Click(object sender, EventArgs e)
        {
            try
            {
                // Errors caught inside a stage are counted rather than thrown, so all three
                // staging steps run even after one fails. Only the counter checks below keep the
                // database and copy steps from running.
                InsertVersionInLocalFromRemote();
                UpdateApplication();
                Updatedll();
                // Any staging failure stops here; the alerts for it were already queued by the
                // failing stage.
                if (Convert.ToInt32(ViewState["ErrorCheck"]) != 0)
                {

                }
                else
                {
                    Temptoclientappdet();
                    // Checked again because the script run and the file copy add to the same
                    // counter.
                    if (Convert.ToInt32(ViewState["ErrorCheck"]) != 0)
                    {
                        ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('Contact on Contoso Support Some Problem on Updation..!!!');", true);
                    }
                    else
                    {
                        // The version is marked only after both the script and the copy left the
                        // counter at zero.
                        VersionUpdateOnClient();
                        // Rebinding refreshes the hidden field, so a further click uses the new
                        // version number.
                        BindCurrentVersionClient();
                    }
                }                
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown outside the stages' own try blocks, such as a failing
                // remote fetch, and stops the remaining stages.
                ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');", true);
            }
        }

        private void VersionUpdateOnClient()
        {
            SqlConnection con = getConnectionLocal();
            if (con.State == ConnectionState.Closed)
                con.Open();
            SqlCommand comm = new SqlCommand("[Usp_ScriptGET]", con);
            comm.CommandType = System.Data.CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@flag", "S");
            int value;
            value = (int)comm.ExecuteScalar();

            con.Close();
            ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('Update Successfully Completed..!!!');", true);
        }

        /// <summary>
        /// Runs the database script first and copies the files only if the counter is still zero.
        /// The session table comes from UpdateApplication and is null when no GUI rows were staged,
        /// which the copy method tolerates.
        /// </summary>
        private void Temptoclientappdet()
        {
            try
            {                  
                    UpdateDataBase();
                    if (Convert.ToInt32(ViewState["ErrorCheck"]) != 0)
                    {                        
                    }
                    else
                    {
                        DataTable dtUpdate = (DataTable)Session["MyDataTable"];
                        if (Convert.ToInt32(ViewState["ErrorCheck"]) == 0)
                        {
                            UpdationfiletempTOwwwRoot(dtUpdate);
                        }
                    }                
            }
            catch (Exception ex)
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');", true);
            }
        }

        /// <summary>
        /// Deletes a folder tree depth-first: files first, then subfolders by recursion, then the
        /// folder itself.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);

            foreach (string file in files)
            {
                // Attributes are reset because File.Delete fails on read-only files, and the copy
                // step leaves files read-only.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            // A non-recursive delete works here because the contents were removed above.
            Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// Downloads the GUI files for the client's version from the remote USP_GuiData and writes
        /// each blob under TempSave, overwriting any existing file.
        /// </summary>
        protected void UpdateApplication()
        {
            string constring = "apppath";
            XDocument doc = XDocument.Load(HttpContext.Current.Request.MapPath("~/dbCredential.xml"));
            string apppath = doc.Descendants(constring).FirstOrDefault().Value.Trim();


            SqlConnection con = getConnectionRemote();
            DataSet ds = new DataSet();
            SqlCommand cmd = new SqlCommand("[USP_GuiData]", con);
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.Parameters.AddWithValue("@currVersion", hdn_currversion.Value);
            cmd.CommandTimeout = 20000000;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(ds);
            con.Close();
            if (ds.Tables[0].Rows.Count > 0)
            {
                try
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        byte[] guiData = (byte[])dr["GuiData_Content"];
                        // Guidata_path is concatenated directly onto "TempSave", so it must carry
                        // its own separators, including one before the file name appended below.
                        string p = Server.MapPath("TempSave" + dr["Guidata_path"].ToString());
                        if (!Directory.Exists(Server.MapPath("TempSave" + dr["Guidata_path"].ToString())))
                        {
                            Directory.CreateDirectory(Server.MapPath("TempSave" + dr["Guidata_path"].ToString()));                            
                        }

                        p = p + dr["Guidata_filename"].ToString();
                        using (System.IO.FileStream fs = new FileStream(p, FileMode.Create, FileAccess.ReadWrite))
                        {
                            using (BinaryWriter bw = new BinaryWriter(fs))
                            {
                                bw.Write(guiData);
                                bw.Close();
                            }
                        }                            
                    }
                    // The table is stored only after every file was written. A failure mid-loop
                    // leaves whatever table the session held before.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        if (Session["MyDataTable"] != null)
                        {
                            Session["MyDataTable"] = null;
                        }
                        Session["MyDataTable"] = ds.Tables[0];                        
                    }
                }
                catch (Exception ex)
                {
                    // One try covers the whole loop, so the first failing row stops the rest and
                    // counts as a single error.
                    ViewState["ErrorCheck"] = Convert.ToInt32(ViewState["ErrorCheck"]) + 1;
                    fileCreationWithError(" Error on Uploading data in temp folder Upload on application Update Function\n");
                    fileCreationWithError(ex.Message);
                    ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');", true);
                }
                finally
                {

                }
            }
        }

        /// <summary>
        /// Copies each staged file listed in the table from TempSave to the same relative path
        /// under the configured apppath folder.
        /// </summary>
        protected void UpdationfiletempTOwwwRoot(DataTable files)
        {
            string constring = "apppath";
            XDocument doc = XDocument.Load(HttpContext.Current.Request.MapPath("~/dbCredential.xml"));
            string apppath = doc.Descendants(constring).FirstOrDefault().Value.Trim();
            try
            {
                if (files != null && files.Rows.Count > 0)
                {
                    foreach (DataRow dr in files.Rows)
                    {
                        string p = Server.MapPath("TempSave" + dr["Guidata_path"].ToString());
                        p = p + dr["Guidata_filename"].ToString();

                        // Forward slashes become backslashes: for example, apppath "C:\app" with
                        // path "/css/" gives "C:\app\css\", then the file name is appended.
                        string p1 = apppath + dr["Guidata_path"].ToString();
                        p1 = p1.Replace("/", "\\");
                        if (!Directory.Exists(p1))
                        {
                            Directory.CreateDirectory(p1);
                        }

                        string CopyPath = p1 + dr["Guidata_filename"].ToString();
                        // Read-only is cleared first because File.Copy with overwrite fails on a
                        // read-only destination.
                        if (File.Exists(CopyPath))
                        {
                            File.SetAttributes(CopyPath, FileAttributes.Normal);
                        }
                        File.Copy(p, CopyPath, true);
                        if (File.Exists(CopyPath))
                        {
                            // Copied files are left read-only, which is why the next run must
                            // clear the attribute before overwriting.
                            File.SetAttributes(CopyPath, FileAttributes.ReadOnly);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One try covers the loop, so the first failed copy stops the rest. It is logged
                // but queues no alert; the click handler then shows a general one.
                ViewState["ErrorCheck"] = Convert.ToInt32(ViewState["ErrorCheck"]) + 1;
                fileCreationWithError(ex.Message);
            }
        }       

        /// <summary>
        /// Appends a line to Result.txt in the folder named by the txtpath element. The folder must
        /// exist; StreamWriter creates the file if needed.
        /// </summary>
        private void fileCreationWithError(string msg)
        {
            string constring = "txtpath";
            XDocument doc = XDocument.Load(HttpContext.Current.Request.MapPath("~/dbCredential.xml"));
            string resultFolder = doc.Descendants(constring).FirstOrDefault().Value.Trim();
            string txtpath = resultFolder + "\\Result.txt";
            StreamWriter sw_ = new StreamWriter(txtpath, true);
            sw_.Write("\r\n" + msg);
            sw_.Close();        
        }              

        /// <summary>
        /// Runs RemoteSql\myScript.sql against the local database through SMO; when the file is
        /// missing it does nothing and counts no error.
        /// </summary>
        private void UpdateDataBase()
        {
            SqlConnection clientCon = getConnectionLocal();
            // The SMO Server wraps the same SqlConnection, so opening and closing clientCon
            // controls the connection the script uses.
            Server srv = new Server(new ServerConnection(clientCon));
            bool transactionBegun = false;
            try
            {
                if (File.Exists(Server.MapPath("RemoteSql\\myScript.sql")))
                {
                    if (clientCon.State == ConnectionState.Closed)
                        clientCon.Open();
                    string script = File.ReadAllText(Server.MapPath("RemoteSql\\myScript.sql"));
                    // The transaction lets a failing statement roll back everything the script
                    // already did.
                    srv.ConnectionContext.BeginTransaction();
                    transactionBegun = true;
                    // SMO's ExecuteNonQuery accepts scripts with GO batch separators, which a
                    // plain SqlCommand does not.
                    srv.ConnectionContext.ExecuteNonQuery(script);
                    srv.ConnectionContext.CommitTransaction();
                    clientCon.Close();
                }
            }
            catch (Exception ex)
            {
                // The flag makes sure a rollback is attempted only once a transaction was actually
                // begun.
                if (transactionBegun)
                    srv.ConnectionContext.RollBackTransaction();
                ViewState["ErrorCheck"] = Convert.ToInt32(ViewState["ErrorCheck"]) + 1;
                ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('Error On Script plz....Contact On Contoso Support');", true);
            }
            finally
            {
                clientCon.Close();
            }
        }

        /// <summary>
        /// Downloads archives from the remote Usp_dllget, called without a version parameter. Each
        /// archive is written into its TempSave subfolder, extracted into that same folder and then
        /// deleted.
        /// </summary>
        protected void Updatedll()
        {
            string constring = "apppath";
            XDocument doc = XDocument.Load(HttpContext.Current.Request.MapPath("~/dbCredential.xml"));
            string apppath = doc.Descendants(constring).FirstOrDefault().Value.Trim();


            SqlConnection con = getConnectionRemote();
            DataTable ds = new DataTable();
            SqlCommand cmd = new SqlCommand("[Usp_dllget]", con);
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandTimeout = 20000000;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(ds);
            con.Close();
            if (ds.Rows.Count > 0)
            {
                try
                {
                    foreach (DataRow dr in ds.Rows)
                    {
                        byte[] appdll = (byte[])dr["dlldata_Content"];
                        string p = Server.MapPath("TempSave" + dr["dlldata_path"].ToString());
                        if (!Directory.Exists(Server.MapPath("TempSave" + dr["dlldata_path"].ToString())))
                        {
                            Directory.CreateDirectory(Server.MapPath("TempSave" + dr["dlldata_path"].ToString()));
                        }
                        // p1 is the extraction folder, while p gets the archive's file name
                        // appended.
                        string p1 = Server.MapPath("TempSave" + dr["dlldata_path"].ToString());
                        p = p + dr["dlldata_filename"].ToString();
                        using (System.IO.FileStream fs = new FileStream(p, FileMode.Create, FileAccess.ReadWrite))
                        {
                            using (BinaryWriter bw = new BinaryWriter(fs))
                            {
                                bw.Write(appdll);
                                bw.Close();
                            }
                        }

                        UnZipFolder(p, p1);
                    }
                }
                catch (Exception ex)
                {
                    // One try covers the whole loop, so the first failing archive stops the rest;
                    // the failure is logged twice and alerted.
                    ViewState["ErrorCheck"] = Convert.ToInt32(ViewState["ErrorCheck"]) + 1;
                    fileCreationWithError("Error on downloading Dll\n");
                    fileCreationWithError("Exception--> " + ex.Message);
                    ScriptManager.RegisterStartupScript(this, this.GetType(), Guid.NewGuid().ToString(), "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');", true);
                }
                finally
                {
                    
                }
            }
        }

        /// <summary>
        /// Extracts the archive into the folder, silently overwriting existing files, then deletes
        /// the archive. A missing path does nothing, and the delete is not reached if extraction
        /// throws.
        /// </summary>
        protected void UnZipFolder(string path,string folder)
        {           
            if (File.Exists(path))
            {
                using(ZipFile zip = ZipFile.Read(path))
                {
                    zip.ExtractAll(folder, ExtractExistingFileAction.OverwriteSilently);
                }                
            }
            if (File.Exists(path))
                File.Delete(path);
        }    
        #endregion     
    }
}
