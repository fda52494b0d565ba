/*
 * Tests the installer against a throwaway folder tree and registry rather than a real install. The
 * set-up fixture redirects Mono's registry and TEMP for the whole run. Each test's SetUp builds
 * fresh Accounting, Estimating and Shared folders and records them under HKLM
 * SOFTWARE\Solvinor\General. Tests then call WriteProductManifestInfo directly, or drive Install,
 * Commit and Uninstall through RunInstaller. Each result is read back from ProductManifest.xml
 * through a newly loaded ProductManifest.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using NUnit.Framework;
using Sage.Services;

//Points HKLM (kept in files under MONO_REGISTRY_PATH) and TEMP (the log's folder) at a fresh folder before any test runs.
[SetUpFixture]
public class TestEnvironment
{
	/// <summary>
	/// Set by the static initialiser, so the path is fixed before OneTimeSetUp runs and before
	/// InstallerTests field initialisers read it.
	/// </summary>
	public static string TempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

	[OneTimeSetUp]
	public void SetUp()
	{
		Directory.CreateDirectory(TempFolder);
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TempFolder, "registry"));
		Environment.SetEnvironmentVariable("TEMP", TempFolder);
	}

	[OneTimeTearDown]
	public void TearDown()
	{
		// The recursive delete also removes the registry files, logs and every per-test folder
		// kept under this path.
		Directory.Delete(TempFolder, true);
	}
}

namespace MiscProducts.UnitTests
{
	[TestFixture]
	public class InstallerTests
	{
		/// <summary>
		/// NUnit reuses one fixture instance across its tests, so this installer object is shared;
		/// RunInstaller gives it a new Context on each call.
		/// </summary>
		private MiscProductsInstaller _miscProductsInstaller = new MiscProductsInstaller();
		private string _strAccountingFolder;
		private string _strEstimatingFolder;
		private string _strSharedFolder;
		/// <summary>
		/// Deleted in SetUp, so a test that reads the log sees only what it wrote itself.
		/// </summary>
		private string _strLogFile = Path.Combine(TestEnvironment.TempFolder, "Solvinor Product Manifest Writer.log");
		private RegistryKey _key;

		[SetUp]
		public void SetUp()
		{
			// A random subfolder per test keeps product files from earlier tests from being found.
			string strFolder = Path.Combine(TestEnvironment.TempFolder, Path.GetRandomFileName());
			_strAccountingFolder = Directory.CreateDirectory(Path.Combine(strFolder, "Accounting")).FullName;
			_strEstimatingFolder = Directory.CreateDirectory(Path.Combine(strFolder, "Estimating")).FullName;
			_strSharedFolder = Directory.CreateDirectory(Path.Combine(strFolder, "Shared")).FullName;
			// The registry is shared across tests, so the key is wiped first; false means no
			// exception when it does not exist yet.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Solvinor\General", false);
			_key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Solvinor\General");
			_key.SetValue("System Directory", _strAccountingFolder);
			_key.SetValue("InstallationPath", _strEstimatingFolder);
			_key.SetValue("Shared Directory", _strSharedFolder);
			// Relative source path, so MiscProducts.xml must sit in the working directory the
			// tests run from.
			File.Copy("MiscProducts.xml", Path.Combine(_strSharedFolder, "MiscProducts.xml"));
			// Only Reports.dll exists at first, so the first manifest write finds exactly one
			// product.
			CopyVersionFile(_strAccountingFolder, "Reports.dll");
			File.Delete(_strLogFile);
		}

		private void CopyVersionFile(string strFolder, string strFile)
		{
			File.Copy(typeof(MiscProductsInstaller).Assembly.Location, Path.Combine(strFolder, strFile));
		}

		private Suite RunInstaller(bool bUninstall, string strSetActive)
		{
			// A fresh context per run keeps parameters from a previous run from carrying over.
			_miscProductsInstaller.Context = new InstallContext();
			_miscProductsInstaller.Context.Parameters["MiscProductsXmlFile"] = "MiscProducts.xml";
			_miscProductsInstaller.Context.Parameters["productSuiteName"] = "Solvinor Office";
			_miscProductsInstaller.Context.Parameters["productVersion"] = "9.2.0";
			_miscProductsInstaller.Context.Parameters["SetActive"] = strSetActive;
			Hashtable state = new Hashtable();
			if (bUninstall)
			{
				_miscProductsInstaller.Uninstall(state);
			}
			else
			{
				_miscProductsInstaller.Install(state);
				_miscProductsInstaller.Commit(state);
			}
			// The installer is given version 9.2.0, but the suite is looked up as 9.2, so the
			// tests expect only major.minor in the suite version.
			return new ProductManifest(true).GetSuite("Solvinor Office", "9.2");
		}

		[Test]
		public void WriteProductManifestFindsFilesAndUpdatesTest()
		{
			string strXmlFile = Path.Combine(_strSharedFolder, "MiscProducts.xml");
			Assert.IsTrue(_miscProductsInstaller.WriteProductManifestInfo(strXmlFile, "Solvinor Office", "9.2.0", true));
			Assert.AreEqual(1, new ProductManifest(true).GetSuite("Solvinor Office", "9.2").Products.Count);

			CopyVersionFile(_strEstimatingFolder, "Link.dll");
			// Writing again after Link.dll appears must update the single existing suite rather
			// than add a second one, as the next checks show.
			Assert.IsTrue(_miscProductsInstaller.WriteProductManifestInfo(strXmlFile, "Solvinor Office", "9.2.0", true));
			ProductManifest productManifest = new ProductManifest(true);
			Assert.AreEqual(1, productManifest.Suites.Count);
			Suite suite = productManifest.GetSuite("Solvinor Office", "9.2");
			Assert.AreEqual(2, suite.Products.Count);
			foreach(Product product in suite.Products)
			{
				Assert.IsTrue(product.Active);
				Assert.AreEqual("1.0.0.0", product.CurrentVersion);
				Assert.AreEqual("9.2.0", product.Version);
			}
			Assert.AreEqual("Solvinor Office reports", suite.GetProduct("Solvinor Reports").ProductDescription);
			StringAssert.Contains("Found Product:\t\t\t Solvinor Reports", File.ReadAllText(_strLogFile));
		}

		[Test]
		public void WriteProductManifestErrorTest()
		{
			Assert.IsFalse(_miscProductsInstaller.WriteProductManifestInfo(Path.Combine(_strSharedFolder, "Missing.xml"), "Solvinor Office", "9.2.0", true));
			// A version that is not numeric fails in the same way as a missing XML file, and
			// neither may leave a manifest behind.
			Assert.IsFalse(_miscProductsInstaller.WriteProductManifestInfo(Path.Combine(_strSharedFolder, "MiscProducts.xml"), "Solvinor Office", "nine", true));
			Assert.IsFalse(File.Exists(Path.Combine(_strSharedFolder, "ProductManifest.xml")));
		}

		[Test]
		public void GetFoldersTest()
		{
			Assert.AreEqual(_strAccountingFolder, _miscProductsInstaller.GetAccountingFolder());
			// Precedence: Workstation System Directory overrides System Directory, and when
			// WSInstallMode is 1, Workstation Directory overrides both.
			_key.SetValue("Workstation System Directory", "WorkstationSystem");
			Assert.AreEqual("WorkstationSystem", _miscProductsInstaller.GetAccountingFolder());
			_key.SetValue("WSInstallMode", "1");
			_key.SetValue("Workstation Directory", "Workstation");
			Assert.AreEqual("Workstation", _miscProductsInstaller.GetAccountingFolder());
			Assert.AreEqual(_strEstimatingFolder, _miscProductsInstaller.GetEstimatingFolder());
			Assert.AreEqual(_strSharedFolder, _miscProductsInstaller.GetSharedFolder());
		}

		[Test]
		public void CommitTest()
		{
			CopyVersionFile(_strEstimatingFolder, "Link.dll");
			Suite suite = RunInstaller(false, "true");
			Assert.IsTrue(suite.GetProduct("Solvinor Reports").Active);
			Assert.IsTrue(suite.GetProduct("Solvinor Link").Active);
		}

		[Test]
		public void UninstallTest()
		{
			CopyVersionFile(_strEstimatingFolder, "Link.dll");
			RunInstaller(false, "true");
			File.Delete(Path.Combine(_strAccountingFolder, "Reports.dll"));
			File.Delete(Path.Combine(_strEstimatingFolder, "Link.dll"));
			// Both files are gone before Uninstall, yet only Reports turns inactive; Link must
			// stay active.
			Suite suite = RunInstaller(true, "false");
			Assert.IsFalse(suite.GetProduct("Solvinor Reports").Active);
			Assert.IsTrue(suite.GetProduct("Solvinor Link").Active);
		}
	}
}
