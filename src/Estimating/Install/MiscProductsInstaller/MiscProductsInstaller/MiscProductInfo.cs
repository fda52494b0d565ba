/*
 * Maps the product list XML onto public fields through XmlSerializer. Each FeatureMiscProduct
 * gives a product name, its description, a version info file and whether uninstall leaves it
 * active.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace tsActivationDataObjects
{
	public class MiscProductInfo
	{
		public List<FeatureMiscProduct> FeatureMiscProducts = new List<FeatureMiscProduct>();

		public static MiscProductInfo DeSerialize(string strXmlFile)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(MiscProductInfo));
			using (StreamReader reader = new StreamReader(strXmlFile))
			{
				// The reader is disposed even when deserialising throws; a missing file throws at
				// the StreamReader.
				return (MiscProductInfo)serializer.Deserialize(reader);
			}
		}
	}

	public class FeatureMiscProduct
	{
		public string ProductName;
		public string ProductDescription;
		public string VersionInfoFile;
		public bool LeaveActiveOnUninstall;
	}
}
