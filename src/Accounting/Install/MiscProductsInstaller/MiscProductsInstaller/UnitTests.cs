/*
 * Two NUnit tests run WriteProductManifestInfo on one installer instance with the same XML file
 * name, suite name and suite version, once as an install and once as an uninstall. The method
 * reports failure through its return value, and the tests turn that into an exception.
 */
using System;
using System.Configuration.Install;
using System.Xml.Serialization;
using Microsoft.Win32;
using NUnit.Framework;
using Sage.Services;
using tsActivationDataObjects;

namespace MiscProducts.UnitTests
{
	[TestFixture]
	public class UnitTests
	{
		private MiscProductsInstaller _miscProductsInstaller = new MiscProductsInstaller();
		private string _xmlFile = "MiscProducts.xml";
		private string _productSuiteName = "Solvinor Office";
		/// <summary>
		/// This becomes "9.2" for the suite lookup, and "9.2.0" is stored as each found product's
		/// Version.
		/// </summary>
		private string _productSuiteVersion = "9.2.0";

		public UnitTests()
		{
		}

		[Test]
		public void WriteProductManifestOnInstallTest()
		{
			bool bSuccess = _miscProductsInstaller.WriteProductManifestInfo(_xmlFile, _productSuiteName, _productSuiteVersion, true);

			// WriteProductManifestInfo catches its own exceptions and returns false, so this throw
			// is the only way a failure reaches NUnit.
			if (!bSuccess)
			{
				throw new Exception("WriteProductManifestInfo failed.  Check log file.");
			}
		}

		[Test]
		public void WriteProductManifestOnUnInstallTest()
		{
			bool bSuccess = _miscProductsInstaller.WriteProductManifestInfo(_xmlFile, _productSuiteName, _productSuiteVersion, false);

			if (!bSuccess)
			{
				throw new Exception("WriteProductManifestInfo failed.  Check log file.");
			}
		}
	}
}
