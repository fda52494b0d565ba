/*
 * Defines the data saved as ProductManifest.xml: a root ProductManifest element holding Suites,
 * each with its Products. The constructor finds the file in the installer's shared folder and can
 * load it. Lookups scan in order and return the first match or null. Save overwrites the whole
 * file.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Sage.Services
{
	public class Product
	{
		public string ProductName;
		public string ProductDescription;
		public bool Active;
		public string CurrentVersion;
		public string Version;
	}

	public class Suite
	{
		public string Name;
		public string Version;
		public List<Product> Products = new List<Product>();

		public Product GetProduct(string strProductName)
		{
			foreach(Product product in Products)
			{
				if (product.ProductName == strProductName)
				{
					return product;
				}
			}
			return null;
		}
	}

	public class ProductManifest
	{
		//The manifest is ProductManifest.xml in the shared folder of the Solvinor Office Suite.
		private XmlSerializer _Serializer = new XmlSerializer(typeof(List<Suite>), new XmlRootAttribute("ProductManifest"));
		private string _strManifestFile;
		public List<Suite> Suites = new List<Suite>();

		public ProductManifest(bool bLoad)
		{
			// Builds an installer only to read the shared folder, so the registry values must
			// exist before any manifest is created.
			_strManifestFile = Path.Combine(new MiscProductsInstaller().GetSharedFolder(), "ProductManifest.xml");
			// When load is off or the file is missing, the list stays empty, and a later Save
			// writes an empty manifest.
			if (bLoad && File.Exists(_strManifestFile))
			{
				using (StreamReader reader = new StreamReader(_strManifestFile))
				{
					Suites = (List<Suite>)_Serializer.Deserialize(reader);
				}
			}
		}

		public Suite GetSuite(string strName, string strVersion)
		{
			foreach(Suite suite in Suites)
			{
				// Exact string match, so version 9.2 does not match 9.2.0.
				if (suite.Name == strName && suite.Version == strVersion)
				{
					return suite;
				}
			}
			return null;
		}

		public void Save()
		{
			using (StreamWriter writer = new StreamWriter(_strManifestFile))
			{
				_Serializer.Serialize(writer, Suites);
			}
		}
	}
}
