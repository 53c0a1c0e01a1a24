using System;
using System.Configuration;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace PersistDemo 
{
	/// <summary>
	/// Web page demonstrating persistence of static and dynamic data
	/// </summary>

	public class PersistPage : System.Web.UI.Page 
	{
		protected System.Web.UI.WebControls.TextBox TbxSubcategory;
		protected System.Web.UI.WebControls.TextBox TbxCategory;
		protected System.Web.UI.WebControls.CheckBox CbxDebug;
		protected System.Web.UI.WebControls.TextBox TbxPerPage;
		protected System.Web.UI.WebControls.TextBox TbxConnect;
		protected System.Web.UI.WebControls.TextBox TbxVisit;
		protected System.Web.UI.WebControls.TextBox TbxApp;
		protected System.Web.UI.WebControls.Button ButnSubmit;
		protected System.Web.UI.WebControls.TextBox TbxElapsed;

        [PagePersist(PagePersistEnum.ePersistSession)]
		protected String [] arrayString;								// array of strings (session persistence)

		[PagePersist(PagePersistEnum.ePersistSession)]
		protected DateTime dtLast;										// persist last datetime
		/// <summary>
		/// Not attributed, so it is reset to false on every request.
		/// </summary>
		private bool bPersistenceError = false;						// recognizes persistence error

        [PagePersist(PagePersistEnum.ePersistSession)]
		protected string sCategoryLast = "Initial Category";			// last selected category
		[PagePersist(PagePersistEnum.ePersistSession)]
		protected string sSubcategoryLast = "Initial Subcategory";	// last subcategory

        [PagePersist(PagePersistEnum.ePersistSession)]
		protected bool bDebugOutput = true;							// show extended debugging information

        [PagePersist(PagePersistEnum.ePersistSession)]
		protected int nImagesPerPage = 4;								// number of images to show/page

		[PagePersist(PagePersistEnum.ePersistSession)]
		protected int nVisit = 0;										// visit sequence

        /// <summary>
        /// Filled from the appSettings key "$persist$sConnectString" at application start.
        /// </summary>
        [PagePersist(PagePersistEnum.ePersistWebConfig)]
		protected readonly static string sConnectString = "";			// connection string for image database

        /// <summary>
        /// Filled at application start from the value Global preloads into application state.
        /// </summary>
        [PagePersist(PagePersistEnum.ePersistApplication)]
		protected static string sAppString = "";						// static string reference

		/// <summary>
		/// Handle initial load and page posts
		/// </summary>

		private void Page_Load(object sender, System.EventArgs e) 
		{
			int nElapsed = 0;
			DateTime dtNow = DateTime.Now;

			// A postback on a new session (the old one timed out) had nothing restored, so it
			// starts over with the defaults, as PagePersister.PersistPage treats it.
			if (IsPostBack && !Session.IsNewSession) 
			{															// action on page refetch
				bDebugOutput = CbxDebug.Checked;						// show/don't show debug information
				sSubcategoryLast = TbxSubcategory.Text;
				sCategoryLast = TbxCategory.Text;
				TestPersistence();										// persistence testing
				// dtLast holds the previous request's time restored from session. The cast
				// truncates, e.g. 90.7 s gives 90.
				nElapsed = (int)dtNow.Subtract(dtLast).TotalSeconds;	// elapsed time since last visit
			}
			else 
			{															// restore page defaults
				arrayString = new string [] {"First","Second","Third","Fourth"};	// allocate initial array
				dtLast = dtNow;
				TbxSubcategory.Text = sSubcategoryLast;					// restore GUI
				TbxCategory.Text = sCategoryLast;						//  to session values
				CbxDebug.Checked = bDebugOutput;
				TbxPerPage.Text = nImagesPerPage.ToString();
				TbxApp.Text = sAppString;
				TbxConnect.Text = sConnectString;
			}
			// On a first GET nVisit starts at its initializer 0, so the first visit shows 1.
			nVisit++;
			TbxVisit.Text = nVisit.ToString();
			TbxElapsed.Text = nElapsed.ToString();
			// Saved to session after the handler, for the next postback's elapsed time.
			dtLast = dtNow;
		}

		/// <summary>
		/// Test persistence of data
		/// </summary>

		private void TestPersistence() 
		{
			// Set first so that any early return leaves the error flagged.
			bPersistenceError = true;
			if (arrayString[0] != "First") return;
			if (arrayString[1] != "Second") return;
			if (arrayString[2] != "Third") return;
			if (arrayString[3] != "Fourth") return;
			bPersistenceError = false;
		}

		#region Utility

		protected void RenderError() 
		{
			if (!bPersistenceError) return;
			Response.Write("<H1>Persistence Failure!</H1>");
		}

		#endregion
		
		#region Web Form Code

		protected override void OnInit(EventArgs e) 
		{
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>

		private void InitializeComponent() 
		{    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}

	/// <summary>
	/// Handle application events
	/// </summary>

	public class Global : System.Web.HttpApplication
	{
        [PagePersist(PagePersistEnum.ePersistWebConfig)]
			protected static string sImageTempDirectory = "";
	
		public Global()
		{
			InitializeComponent();
		}	
		
		protected void Application_Start(Object sender, EventArgs e) 
		{ 
			// Must precede RestorePageStatics so that the restore copies this value into
			// PersistPage.sAppString.
			PagePersister.SetPageField(Application,typeof(PersistPage),"sAppString","this value is kept in the Application");
			// Global derives from HttpApplication, so it is restored here rather than by
			// RestorePageStatics.
			PagePersister.RestoreStatic(Application,typeof(Global));			// restore static members from persistent store
			PagePersister.RestorePageStatics(Application);					// restore static members for all pages
		}

		protected void Application_PreRequestHandlerExecute (Object sender, EventArgs e)
		{
			// Runs before the page's Load event; true restores fields into the page.
			PagePersister.PersistPage(this,true);
		}

		protected void Application_PostRequestHandlerExecute (Object sender, EventArgs e)
		{
			// Runs after the page has rendered; false saves the fields.
			PagePersister.PersistPage(this,false);
		}

		protected void Session_End(Object sender, EventArgs e)
		{
			PagePersister.SessionEnd(Session);					// process session end
		}
			
		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion

	}

	/// <summary>
	/// User extension of the general Exception class
	/// </summary>

	public class PagePersistException : Exception
	{
		public PagePersistException(string sMsg) : base(sMsg) {}
		public PagePersistException(string sMsg, Exception exInner) : base(sMsg, exInner) {}
	}

    /// <summary>
    /// Enumeration to hold attribute values
    /// </summary>

    public enum PagePersistEnum 
    {
        ePersistSession,
        ePersistApplication,
        ePersistWebConfig
    }

	/// <summary>
	/// User extension of the standard Attribute class to hold persistence instructions for persistent fields
	/// </summary>

	[AttributeUsage(AttributeTargets.Field)]
	public class PagePersistAttribute : Attribute
	{
		protected PagePersistEnum ePersist;

        public PagePersistAttribute(PagePersistEnum ePersist) 
        {
            this.ePersist = ePersist;
        }

        public PagePersistEnum PersistLevel 
        {
            get {return ePersist;}
        }
	}

	/// <summary>
	/// Page sensitive persistence methods
	/// </summary>

	public class PagePersister 
	{
		protected HttpApplicationState app = null;			// object referring to application
		protected Page page = null;							// object referring to initialized page (instance methods)
		protected System.Type type = null;					// page object's type

		protected static string sPrefixDelimiter = "$";
		protected static string sPrefixSession = "$persist";
		protected static string sPrefixApplication = "$persist";
		protected static string sPrefixConfiguration = "$persist";

		/// <summary>
		/// DeclaredOnly keeps fields inherited from Page and its bases out of the scan.
		/// </summary>
		protected static readonly System.Reflection.BindingFlags bindFlagsInstance = System.Reflection.BindingFlags.NonPublic
			| System.Reflection.BindingFlags.Public
			| System.Reflection.BindingFlags.Instance
			| System.Reflection.BindingFlags.DeclaredOnly;
		protected static readonly System.Reflection.BindingFlags bindFlagsStatic = System.Reflection.BindingFlags.NonPublic
			| System.Reflection.BindingFlags.Public
			| System.Reflection.BindingFlags.Static
			| System.Reflection.BindingFlags.DeclaredOnly;

		public PagePersister(Page page) 
		{
			this.page = page;
			// ASP.NET compiles the .aspx into a class derived from this code-behind class, so the
			// persistent fields are declared on the base type. With DeclaredOnly in the binding
			// flags, fields must be declared directly on that type to be found.
			type = page.GetType().BaseType;
			app = page.Application;
		}

		public PagePersister(HttpApplicationState app, Type type) 
		{
			this.app = app;
			this.type = type;
		}

		#region Instance Methods

		/// <summary>
		/// Save instance data attributed to persist
		/// </summary>

		public void Save() 
		{

			Action(true,true);														// save instance data
		}

		/// <summary>
		/// Restore instance fields for instance attributed to persist
		/// </summary>

		public void Restore() 
		{
			Action(false,true);														// restore data from persistent store
 		}

		#endregion

		#region Static Methods

		/// <summary>
		/// Save static data attributed to persist
		/// </summary>

		public void SaveStatic() 
		{
			Action(true,false);														// save static data
		}

		/// <summary>
		/// Restore static data attributed to persist
		/// </summary>

		public void RestoreStatic() 
		{
			Action(false,false);													// restore static data
		}

		/// <summary>
		/// Restore static fileds for class of type
		/// </summary>

		public static void RestoreStatic(HttpApplicationState app, Type type) 
		{
			PagePersister peri = new PagePersister(app, type);
			peri.RestoreStatic();
		}

		/// <summary>
		/// Restore statics for all pages (usually called by application start)
		/// </summary>

		public static void RestorePageStatics(HttpApplicationState app) 
		{
			System.Reflection.Assembly assm = System.Reflection.Assembly.GetExecutingAssembly();

			System.Type [] rgtype = assm.GetExportedTypes();
			System.Type typePage = typeof(Page);
			foreach (System.Type type in rgtype) 
			{
				// Only exported types whose direct base is Page are restored. Types deriving from
				// Page through another class are skipped.
				if (typePage == type.BaseType) RestoreStatic(app,type);
			}
		}

		#endregion		

		#region Preinitialization

		/// <summary>
		/// Preload a field so that page loads with correct value
		/// </summary>
		/// <param name="app">application state</param>
		/// <param name="typePage">page type</param>
		/// <param name="sVarName">variable name</param>
		/// <param name="objValue">value to be associated with variable</param>

		public static void SetPageField(HttpApplicationState app, Type typePage, string sVarName, object objValue) 
		{
			// The page's direct base must be Page. This rejects the compiled .aspx type, whose
			// base is the code-behind class.
			if (typePage.BaseType != typeof(Page)) throw new PagePersistException("invalid type presented for field setting");// test for reasonable type
			SetPageField(app,typePage.Name,sVarName,objValue);									// call static field setting
		}

		/// <summary>
		/// Preload a field so that page loads with correct value
		/// </summary>
		/// <param name="app">application state</param>
		/// <param name="sPageTypeName">page type name</param>
		/// <param name="sVarName">variable name</param>
		/// <param name="objValue">value to be associated with variable</param>

		public static void SetPageField(HttpApplicationState app, string sPageTypeName, string sVarName, object objValue) 
		{
			// Gives the same key Action reads for an application field, e.g.
			// "$persist$PersistPage$sAppString".
			string sVar = VarName(sPageTypeName,sVarName,PagePersistEnum.ePersistApplication);	// get application persistence variable name
			app[sVar] = objValue;														// set value
		}

		/// <summary>
		/// Preload a field so that page loads with correct value
		/// </summary>
		/// <param name="session">session state</param>
		/// <param name="typePage">page type</param>
		/// <param name="sVarName">variable name</param>
		/// <param name="objValue">value to be associated with variable</param>

		public static void SetPageField(HttpSessionState session, Type typePage, string sVarName, object objValue) 
		{
			if (typePage.BaseType != typeof(Page)) throw new PagePersistException("invalid type presented for preinitialization");		// test for reasonable type
			SetPageField(session,typePage.Name,sVarName,objValue);										// call static field setting
		}

		/// <summary>
		/// Preload a field so that page loads with correct value
		/// </summary>
		/// <param name="session">session state</param>
		/// <param name="sPageTypeName">page type name</param>
		/// <param name="sVarName">variable name</param>
		/// <param name="objValue">value to be associated with variable</param>

		public static void SetPageField(HttpSessionState session, string sPageTypeName, string sVarName, object objValue) 
		{
			// Gives the same key Action reads for a session field of the same name.
			string sVar = VarName(sPageTypeName,sVarName,PagePersistEnum.ePersistSession);		// get persistence variable name
			session[sVar] = objValue;															// set value
		}

		#endregion

		/// <summary>
		/// Use reflection to save or restore fields with persist attribute
		/// </summary>
		/// <param name="bSave">true=save fields to state, false=restore fields from state</param>
		/// <param name="bInstance">true=process non-static instance fields, false=process static fields</param>

		protected void Action(bool bSave, bool bInstance) 
		{
			System.Reflection.FieldInfo finfo;									// field info

			System.Reflection.BindingFlags bindFlags = bInstance?bindFlagsInstance:bindFlagsStatic;
			bool bLocking = false;												// no initial locking
			try
			{
				System.Reflection.MemberInfo [] rgmembers = type.GetMembers(bindFlags);
				// VarName(finfo, penum) uses type.Name, so keys depend on the class name. Renaming
				// the class orphans stored values.
				for (int i=0; i<rgmembers.Length; i++) 
				{
					System.Reflection.MemberInfo mi = rgmembers[i];
					switch (mi.MemberType) 
					{
						case System.Reflection.MemberTypes.Field:

							finfo = (System.Reflection.FieldInfo)mi;			// convert memberinfo record to fieldinfo
							// Inherit is false and the attribute allows one use per field, so at
							// most one entry is returned.
							object [] attr = finfo.GetCustomAttributes(typeof(PagePersistAttribute),false);

							foreach (PagePersistAttribute pattr in attr) 
							{
								PagePersistEnum penum = pattr.PersistLevel;		// get enum value from attribute
								string sVarName = VarName(finfo,penum);			// name of variable (includes prefix)
								switch (penum) 
								{
										#region Store/retrieve in session

									case PagePersistEnum.ePersistSession:

										// Session persistence applies only to instance fields.
										// Static fields with this level are ignored.
										if (!bInstance) break;					// only process non-static field information

										if (page == null) throw new PagePersistException("missing page object reference for instance field");
										// On restore the session slot keeps its value, so a request
										// that fails before Save runs loses nothing.
										if (bSave) page.Session[sVarName] = finfo.GetValue(page);	// place field value in variable
										else finfo.SetValue(page, page.Session[sVarName]);
										break;

										#endregion

										#region Store/retrieve in application

									case PagePersistEnum.ePersistApplication:

										// For static fields page is null. GetValue and SetValue
										// ignore the target object for static fields, so null is
										// accepted there.
										if (bInstance && (page == null)) throw new PagePersistException("missing page object reference for instance field (application)");
										// The application state is locked at most once per call,
										// and only when an application field is present. The
										// finally block releases it, even when reflection throws.
										if (!bLocking) 
										{										// only lock as necessary
											bLocking = true;					// and only lock once
											app.Lock();
										}

										object objStore = null;					// value to store/retrieve
										if (bSave) objStore = finfo.GetValue(page);	// retrieve field from page
										else finfo.SetValue(page,app[sVarName]);	// store value in field

										// On restore objStore is null, so the application entry is
										// cleared once it has been copied into the static field.
										app[sVarName] = objStore;				// place new value in variable
										break;

										#endregion

										#region Retrieve web.config value (read-only)

									case PagePersistEnum.ePersistWebConfig:

										// Configuration values are only read, never written back.
										if (bSave) break;						// only retrieve
										if (bInstance && (page == null)) throw new PagePersistException("missing page object reference for instance field (configuration)");
										// The key has no type name, e.g. sConnectString is looked
										// up as "$persist$sConnectString".
										string sValue = ConfigurationSettings.AppSettings[sVarName];	// look up value in web.config
										// A missing key leaves the field initializer in place.
										if (sValue != null) 
										{										// if name found, then store it in field (otherwise, leave value as is)
											finfo.SetValue(page,sValue);		// store persistent value in variable
										}
										break;

										#endregion
								}
							}
							break;
					}
				}
			}
			catch (Exception exc) 
			{
				// Every failure, including reflection errors, reaches the caller wrapped with the
				// original as inner exception.
				throw new PagePersistException("page persistence failure",exc);
			}
			finally 
			{
				if (bLocking) app.UnLock();		// unlock the state if locked
			}
		}

		#region Persist/restore for instance and static

		/// <summary>
		/// Persist or restore the non-static (instance) data along with the page state.
		/// This data is associated with the current session
		/// </summary>
		/// <param name="app">application</param>
		/// <param name="bRestore">true=restore page data, false=persist page data</param>

		public static void PersistPage(HttpApplication app, bool bRestore) 
		{
			// Requests served by handlers other than pages are not persisted.
			Page page = app.Context.Handler as Page;								// coerce HTTP handler to page
			if (page == null) return;												// ignore other handlers

			PagePersister peri = new PagePersister(page);							// do instance persistence

			string sAction = app.Context.Request.HttpMethod.Trim().ToUpper();		// http action for this request
			// True for a new session or any non-POST request. Restore therefore runs only on a
			// postback within an existing session. A first GET keeps the field initializers, and
			// Page_Load's non-postback branch sets the defaults.
			bool bFirstLoad = (app.Session.IsNewSession || sAction != "POST");		// flag for a first load of the page

			if (bRestore) 
			{														// handle persistence/restore control
				// Runs before the page handler, so Page_Load sees the restored values.
				if (!bFirstLoad) peri.Restore();										// restore data only on a postback
			}
			else peri.Save();
		}

		/// <summary>
		/// Call session dispose methods for objects requesting automatic disposal at the end of the session
		/// </summary>
		/// <param name="session">session state</param>

		public static void SessionEnd(HttpSessionState session) 
		{
			foreach (string sKey in session.Keys) 
			{
				// Only keys that begin with the persistence prefix are considered.
				if (sKey.IndexOf(sPrefixSession,0) != 0) continue;					// test for beginning of string
				object objSession = session[sKey];
				try 
				{
					// Values that are not IDisposable, or are null, throw here; the empty catch
					// skips them and moves on to the next key.
					System.IDisposable idisp = (System.IDisposable)objSession;		// convert
					idisp.Dispose();												// dispose of item
				}
				catch {}
			}
		}

		#endregion

		/// <summary>
		/// Calculate variable prefix based on persist level
		/// </summary>

		protected string VarName(System.Reflection.FieldInfo finfo, PagePersistEnum penum) 
		{
			return VarName(type.Name,finfo.Name,penum);
		}

		/// <summary>
		/// Name of variable (based on supplied type and variable names) with prefix based on desired bound
		/// </summary>
		/// <param name="sTypeName">type name</param>
		/// <param name="sVarName">variable name</param>
		/// <param name="penum">variable storage type</param>

		protected static string VarName(string sTypeName, string sVarName, PagePersistEnum penum) 
		{
			string sVar;															// decorated variable name
			string sPrefix = "";													// applied prefix
			switch (penum) 
			{
				case PagePersistEnum.ePersistSession:
					sPrefix = sPrefixSession;
					break;
				case PagePersistEnum.ePersistApplication:
					sPrefix = sPrefixApplication;
					break;
				case PagePersistEnum.ePersistWebConfig:
					break;
			}
			if (sPrefix.Length > 0) 
			{
				// Example: nVisit on PersistPage gives "$persist$PersistPage$nVisit". All three
				// prefixes are "$persist", so session and application keys have the same form.
				sVar = String.Format("{0}{1}{2}{3}{4}",sPrefix,sPrefixDelimiter,sTypeName,sPrefixDelimiter,sVarName);
			}
			else
			{
				// Only configuration fields take this form, e.g. "$persist$sImageTempDirectory".
				sVar = String.Format("{0}{1}{2}",sPrefixConfiguration,sPrefixDelimiter,sVarName);
			}
			return sVar;
		}
	}
}
