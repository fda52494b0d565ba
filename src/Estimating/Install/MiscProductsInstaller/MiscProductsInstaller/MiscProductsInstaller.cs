/*
 * An installer that, on Commit and Uninstall, reads its settings from the install context and
 * updates a product manifest from an XML list of products. The suite is found or added by name and
 * major.minor version. Each listed product's version file is then looked for in up to four places,
 * and the product is marked active and versioned when the file is found. The folders come from
 * values under a General key in HKLM\SOFTWARE. Logging goes to Trace and to a file in TEMP through
 * WriteLogString, which opens and closes that file on every call.
 */
using System;
using System.Diagnostics;
using System.Configuration.Install;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Xml.Serialization;
using tsActivationDataObjects;

namespace Sage.Services
{
	[RunInstaller(true)]
	public class MiscProductsInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Created in InitializeComponent and disposed in Dispose.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Null between messages, because WriteLogString closes and clears it in its finally block,
		/// so each message reopens the file.
		/// </summary>
		private StreamWriter _LogFileStream = null;
		private string _strLogFile;

		public MiscProductsInstaller()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Creates the log file in the TEMP folder, or appends to it if it exists, but only when no
		/// writer is open. If TEMP is unset, Path.Combine receives null and throws, and
		/// WriteLogString catches that.
		/// </summary>
		private void InitStreamWriter()
		{
			if (_LogFileStream == null)
			{
				string strTempPath = System.Environment.GetEnvironmentVariable("TEMP");
				_strLogFile = Path.Combine(strTempPath, "Solvinor Product Manifest Writer.log");
				if (!File.Exists(_strLogFile))
				{
					_LogFileStream = File.CreateText(_strLogFile);
				}
				else
				{
					_LogFileStream = File.AppendText(_strLogFile);
				}
			}
		}

		/// <summary>
		/// Writes a timestamped, tab-separated line to Trace and to the log file. If opening or
		/// writing fails, only the exception message is traced, and nothing is passed to the
		/// caller.
		/// </summary>
		private void WriteLogString(string strMessage)
		{
			try
			{
				InitStreamWriter();
				Trace.WriteLine(string.Format("{0}\t{1}", DateTime.Now.ToString(), strMessage));
				_LogFileStream.WriteLine(string.Format("{0}\t{1}", DateTime.Now.ToString(), strMessage));
			}
			catch(Exception ex)
			{
				Trace.WriteLine(string.Format("MiscProductsInstaller.WriteLogString exception:\n{0}", ex.Message));
			}
			finally
			{
				// Closing after every message leaves the file closed between writes, at the cost
				// of reopening it on each call.
				if (_LogFileStream != null)
				{
					#region Close the file
					_LogFileStream.Flush();
					_LogFileStream.Close();
					_LogFileStream = null;
					#endregion
				}
			}
		}
		/// <summary>
		/// Logs every context parameter, so the inputs to Commit and Uninstall can be checked
		/// afterwards.
		/// </summary>
		private void TraceContextParameters()
		{
			try
			{
				WriteLogString("****Context Parameters for MiscProductsInstaller:");

				foreach(System.Collections.DictionaryEntry de in this.Context.Parameters)
				{
					WriteLogString(string.Format("Key: {0} Value: {1}", de.Key, de.Value));
				}

			}
			catch (Exception ex)
			{
				WriteLogString(string.Format("Exception when writing Context Parameters: {0}", ex.Message));
			}
		}
		/// <summary>
		/// Returns an empty string if the key or the chosen value is missing, or if reading throws.
		/// </summary>
		public string GetAccountingFolder()
		{
			string strAccountingFolder = string.Empty;
			try
			{
				string strKeyPath = @"SOFTWARE\Solvinor\General";
				RegistryKey key = Registry.LocalMachine.OpenSubKey(strKeyPath);
				if (key != null)
				{
					object oValue = null;
					//We'll try to simplify this a little so we aren't reading a lot of unnecessary registry keys.
					//If WSInstallMode exists then this is a workstation installation.
					oValue = key.GetValue("WSInstallMode");
					// Only the presence of WSInstallMode matters here; its value is never
					// examined.
					if (oValue != null )
					{
						//This is a workstation installation so read the Workstation Directory key
						//This key is set in the Accounting InstallShield script at the end of the
						//installation process.
						oValue = key.GetValue("Workstation Directory");
						if (oValue != null)
						{
							WriteLogString("Retrieving the Accounting folder from the Workstation Directory registry key.");
							strAccountingFolder = oValue.ToString();
						}
					}
					else
					{
						//This is a server installation.
						//See if Workstation System Directory exists.  If it doesn't then we'll
						//try to read the System Directory key.
						oValue = key.GetValue("Workstation System Directory");
						if (oValue == null)
						{
							oValue = key.GetValue("System Directory");
							if (oValue != null)
							{
								WriteLogString("Retrieving the Accounting folder from the System Directory registry key.");
								strAccountingFolder = oValue.ToString();
							}
						}
						else
						{
							WriteLogString("Retrieving the Accounting folder from the Workstation System Directory registry key.");
							strAccountingFolder = oValue.ToString();
						}
					}

				}
			}
			catch (Exception ex)
			{
				WriteLogString(string.Format("Exception in GetAccountingFolder: {0}", ex.Message));
			}
			return strAccountingFolder;
		}
		/// <summary>
		/// If InstallationPath is missing, GetValue returns null and ToString throws. That
		/// exception is logged and the empty string is returned.
		/// </summary>
		public string GetEstimatingFolder()
		{
			string strEstimatingFolder = string.Empty;
			try
			{
				string strKeyPath = @"SOFTWARE\Solvinor\General";
				RegistryKey key = Registry.LocalMachine.OpenSubKey(strKeyPath);
				if (key != null)
				{
					strEstimatingFolder = key.GetValue("InstallationPath").ToString();
				}
			}
			catch (Exception ex)
			{
				WriteLogString(string.Format("Exception in GetEstimatingFolder: {0}", ex.Message));
			}
			return strEstimatingFolder;
		}
		/// <summary>
		/// Same pattern as GetEstimatingFolder: a missing Shared Directory value ends in the catch
		/// and yields an empty string.
		/// </summary>
		public string GetSharedFolder()
		{
			string strSharedFolder = string.Empty;
			try
			{
				string strKeyPath = @"SOFTWARE\Solvinor\General";
				RegistryKey key = Registry.LocalMachine.OpenSubKey(strKeyPath);
				if (key != null)
				{
					strSharedFolder = key.GetValue("Shared Directory").ToString();
				}
			}
			catch (Exception ex)
			{
				WriteLogString(string.Format("Exception in GetSharedFolder: {0}", ex.Message));
			}
			return strSharedFolder;
		}

		/// <summary>
		/// Returns true unless any step throws; the exception is logged and false is returned.
		/// bIsInstall only changes the result for products flagged LeaveActiveOnUninstall.
		/// </summary>
		public bool WriteProductManifestInfo(string strXmlFile, string strProductSuiteName, string strProductSuiteVersion, bool bIsInstall)
		{
			bool bSuccess = true;
			try
			{
				string strVersionInfoFile = string.Empty;
				WriteLogString(string.Format("Xml file: {0}", strXmlFile));
				MiscProductInfo miscProducts = MiscProductInfo.DeSerialize(strXmlFile);
				ProductManifest productManifest = new ProductManifest(true);
				// For example, "9.2.0" gives Major 9 and Minor 2, so suiteVersion is "9.2". Text
				// with fewer than two numeric parts makes the Version constructor throw, and the
				// method returns false.
				System.Version productSuiteVersion = new Version(strProductSuiteVersion);
				string suiteVersion = string.Format("{0}.{1}", productSuiteVersion.Major, productSuiteVersion.Minor);
				WriteLogString(string.Format("Product Suite Name: {0}", strProductSuiteName));
				WriteLogString(string.Format("Product Suite Version: {0}", suiteVersion));
				// The name and version are assigned whether the suite was found or new, and a new
				// suite is added before any products go into it.
				bool bFoundSuite = true;
				Sage.Services.Suite suite = productManifest.GetSuite(strProductSuiteName, suiteVersion);
				if (suite == null)
				{
					bFoundSuite = false;
					suite = new Sage.Services.Suite();
				}
				else
				{
					WriteLogString(string.Format("Found Suite:\t\t\t {0}\t\t{1}", suite.Name, suite.Version));
				}
				suite.Name = strProductSuiteName;
				suite.Version = suiteVersion;
				if (!bFoundSuite)
				{
					WriteLogString(string.Format("Adding Suite:\t\t\t {0}\t\t{1}", suite.Name, suite.Version));
					productManifest.Suites.Add(suite);
				}
				// Each version file is searched in order: as given (relative to the current
				// directory), then in the accounting, estimating and shared folders. The first hit
				// wins. If a folder lookup returns "", Path.Combine("", file) gives the file name
				// unchanged, so that step rechecks the first path.
				foreach(FeatureMiscProduct product in miscProducts.FeatureMiscProducts)
				{
					WriteLogString(string.Format("Checking Product Name:\t\t\t{0}", product.ProductName));

					//First see if the file exists and get the version string
					bool bFileExists = false;
					strVersionInfoFile = product.VersionInfoFile;
					WriteLogString(string.Format("Searching for file: {0}", strVersionInfoFile));

					if (File.Exists(strVersionInfoFile))
					{
						WriteLogString(string.Format("Found file: {0}", strVersionInfoFile));
						bFileExists = true;
					}
					else
					{
						WriteLogString(string.Format("File NOT found: {0}", strVersionInfoFile));
					}
					if (!bFileExists)
					{
						strVersionInfoFile = Path.Combine(GetAccountingFolder(), product.VersionInfoFile);
						WriteLogString(string.Format("Searching for file: {0}", strVersionInfoFile));
						if (File.Exists(strVersionInfoFile))
						{
							WriteLogString(string.Format("Found file: {0}", strVersionInfoFile));
							bFileExists = true;
						}
						else
						{
							WriteLogString(string.Format("File NOT found: {0}", strVersionInfoFile));
						}
					}
					if (!bFileExists)
					{
						strVersionInfoFile = Path.Combine(GetEstimatingFolder(), product.VersionInfoFile);
						WriteLogString(string.Format("Searching for file: {0}", strVersionInfoFile));
						if (File.Exists(strVersionInfoFile))
						{
							WriteLogString(string.Format("Found file: {0}", strVersionInfoFile));
							bFileExists = true;
						}
						else
						{
							WriteLogString(string.Format("File NOT found: {0}", strVersionInfoFile));
						}
					}
					if (!bFileExists)
					{
						strVersionInfoFile = Path.Combine(GetSharedFolder(), product.VersionInfoFile);
						WriteLogString(string.Format("Searching for file: {0}", strVersionInfoFile));
						if (File.Exists(strVersionInfoFile))
						{
							WriteLogString(string.Format("Found file: {0}", strVersionInfoFile));
							bFileExists = true;
						}
						else
						{
							WriteLogString(string.Format("File NOT found: {0}", strVersionInfoFile));
						}
					}
					//Need to determine whether this product needs to be added.
					bool bFoundProduct = true;
					// An existing product is matched by name and updated in place. A new one is
					// added only if its file was found.
					Product thisProduct = suite.GetProduct(product.ProductName);
					if (thisProduct == null)
					{
						bFoundProduct = false;
						thisProduct = new Product();
					}
					else
					{
						WriteLogString(string.Format("Found Product:\t\t\t {0}", product.ProductName));
					}
					thisProduct.ProductName = product.ProductName;
					thisProduct.ProductDescription = product.ProductDescription;
					// Active ends up true if the file was found, or on uninstall for products
					// flagged LeaveActiveOnUninstall. Otherwise an existing entry is marked
					// inactive.
					thisProduct.Active = false;
					if (product.LeaveActiveOnUninstall)
					{
						if (!bIsInstall)
						{
							thisProduct.Active = true;
						}
					}
					if (bFileExists)
					{
						thisProduct.Active = true;
						//Get the version info
						FileVersionInfo fvInfo = FileVersionInfo.GetVersionInfo(strVersionInfoFile);
						thisProduct.CurrentVersion = string.Format("{0}.{1}.{2}.{3}", fvInfo.FileMajorPart, fvInfo.FileMinorPart, fvInfo.FileBuildPart, fvInfo.FilePrivatePart);
						thisProduct.Version = string.Format("{0}.{1}.{2}", productSuiteVersion.Major, productSuiteVersion.Minor, productSuiteVersion.Build);
						WriteLogString(string.Format("File: {0}\t\t\tVersion Info: {1}", strVersionInfoFile, fvInfo.FileVersion));
						if (!bFoundProduct)
						{
							WriteLogString(string.Format("Adding product to suite:\t\t\t {0}", thisProduct.ProductName));
							suite.Products.Add(thisProduct);
						}
					}
				}
				WriteLogString("Saving product manifest");
				// Called once, after all products are processed. Any earlier exception skips this
				// call.
				productManifest.Save();
			}
			catch (Exception ex)
			{
				WriteLogString(string.Format("Exception thrown in WriteProductManifestInfo: {0}", ex.Message));
				bSuccess = false;
			}
			return bSuccess;
		}
		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		/// <summary>
		/// SetActive is passed as bIsInstall. Convert.ToBoolean gives false for a missing parameter
		/// and throws FormatException for text other than true or false. The result of
		/// WriteProductManifestInfo is ignored, and base.Commit runs in finally even after an
		/// exception.
		/// </summary>
		public override void Commit(System.Collections.IDictionary savedState)
		{
			try
			{
				TraceContextParameters();
				string strXmlFile = this.Context.Parameters["MiscProductsXmlFile"];
				//This file should be in the shared folder for the Solvinor Office Suite.
				strXmlFile = Path.Combine(GetSharedFolder(), strXmlFile);
				string strSuiteName = this.Context.Parameters["productSuiteName"];
				string strSuiteVersion = this.Context.Parameters["productVersion"];
				bool bSetActive = Convert.ToBoolean(this.Context.Parameters["SetActive"]);
				WriteProductManifestInfo(strXmlFile, strSuiteName, strSuiteVersion, bSetActive);
			}
			catch (Exception ex)
			{
				WriteLogString(string.Format("Exception thrown in Commit: {0}", ex.Message));
			}
			finally
			{
				base.Commit(savedState);
			}
		}
		/// <summary>
		/// Runs the same steps as Commit. Install or uninstall handling is set by the SetActive
		/// parameter, not by which override runs.
		/// </summary>
		public override void Uninstall(System.Collections.IDictionary savedState)
		{
			try
			{
				TraceContextParameters();
				string strXmlFile = this.Context.Parameters["MiscProductsXmlFile"];
				//This file should be in the shared folder for the Solvinor Office Suite.
				strXmlFile = Path.Combine(GetSharedFolder(), strXmlFile);
				string strSuiteName = this.Context.Parameters["productSuiteName"];
				string strSuiteVersion = this.Context.Parameters["productVersion"];
				bool bSetActive = Convert.ToBoolean(this.Context.Parameters["SetActive"]);
				WriteProductManifestInfo(strXmlFile, strSuiteName, strSuiteVersion, bSetActive);
			}
			catch (Exception ex)
			{
				WriteLogString(string.Format("Exception thrown in Uninstall: {0}", ex.Message));
			}
			finally
			{
				base.Uninstall(savedState);
			}
		}
	}
}
