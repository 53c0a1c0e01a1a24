/*
 * Checks PagePersister without a web server. Field writes are refused for a page type whose base
 * is not PersistPage itself. A restore with no page object wraps its cause in a
 * PagePersistException. Ending a session disposes only the values stored through persistence.
 * NewSession gives SetPageField and SessionEnd a real HttpSessionState by attaching an in-process
 * session to a throwaway HttpContext.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Xunit;

namespace PersistDemo.Tests
{
	public class PagePersisterTests
	{
		/// <summary>
		/// Like the type ASP.NET compiles from the .aspx: its direct base is the code-behind class.
		/// </summary>
		class CompiledPage : PersistPage {}

		/// <summary>
		/// Records whether Dispose ran, so the session-end test can tell which stored values were
		/// disposed.
		/// </summary>
		class Resource : IDisposable
		{
			public bool bDisposed;
			public void Dispose() { bDisposed = true; }
		}

		static HttpSessionState NewSession()
		{
			// The request and response exist only to host the session, and the response output is
			// discarded.
			HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
			SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
				new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			return context.Session;
		}

		[Fact]
		public void SetPageFieldRefusesTypeNotDirectlyDerivedFromPage()
		{
			Assert.Throws<PagePersistException>(() => PagePersister.SetPageField((HttpApplicationState)null, typeof(CompiledPage), "sAppString", "x"));
			Assert.Throws<PagePersistException>(() => PagePersister.SetPageField(NewSession(), typeof(CompiledPage), "nVisit", 1));
		}

		[Fact]
		public void RestoringSessionFieldsWithoutPageFailsWithInnerCause()
		{
			PagePersistException exc = Assert.Throws<PagePersistException>(() => new PagePersister((HttpApplicationState)null, typeof(PersistPage)).Restore());
			Assert.Equal("page persistence failure", exc.Message);
			Assert.IsType<PagePersistException>(exc.InnerException);
			Assert.Contains("missing page object reference", exc.InnerException.Message);
		}

		[Fact]
		public void SessionEndDisposesOnlyPersistedDisposables()
		{
			HttpSessionState session = NewSession();
			Resource persisted = new Resource(), other = new Resource();
			// Stored through SetPageField, while other is put under a plain session key.
			PagePersister.SetPageField(session, typeof(PersistPage), "resource", persisted);
			session["other"] = other;
			// A number and a null under persistence-style keys sit beside the resource, so
			// SessionEnd must pass over values that are not disposable, or are null, without
			// failing.
			session["$persist$PersistPage$nVisit"] = 3;
			session["$persist$PersistPage$arrayString"] = null;

			PagePersister.SessionEnd(session);

			Assert.True(persisted.bDisposed);
			Assert.False(other.bDisposed);
		}
	}
}
