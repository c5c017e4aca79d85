namespace ApplicationUpdate {
    
    
    public partial class Default {
        
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Repeater rptr_versionNo;
        protected global::System.Web.UI.WebControls.Repeater rptr_clientInfo;
        protected global::System.Web.UI.WebControls.Label lb_verAvailable;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.WebControls.HiddenField hdn_currversion;
        protected global::System.Web.UI.WebControls.LinkButton lnkbtn_Update;
    }
}
