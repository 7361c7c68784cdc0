/*
 * Reads the product and company names from a whitelabel file beside the executable and builds the
 * per-user data folder from them, creating it when missing. Initialize throws when either name is
 * missing or empty; before it runs all three properties return null.
 */
using System;
using System.IO;
using System.Reflection;

namespace PeltaNo.Sky
{
	public static class Product
	{
		static string productName;
		static string companyName;
		static string appDataRootFolder;

		public static void Initialize()
		{
			var file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "whitelabel");
			var lines = File.ReadAllLines(file);

			foreach (var l in lines)
			{
				// Keys are case-insensitive and only the text between the first and second '=' is
				// kept; lines without '=' are skipped and a repeated key keeps its last value.
				var s = l.Split('=');
				if (s.Length < 2)
				{
					continue;
				}
				var key = s[0].Trim().ToLower();
				var value = s[1].Trim();

				if (key == "productname")
				{
					productName = value;
				}
				else if (key == "companyname")
				{
					companyName = value;
				}
			}

			if (string.IsNullOrEmpty(productName) || string.IsNullOrEmpty(companyName))
			{
				throw new Exception("whitelabel file incomplete");
			}

			appDataRootFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			// Example: company Alpha and product Beta give <ApplicationData>\Alpha\Beta.
			appDataRootFolder = Path.Combine(appDataRootFolder, string.Format("{0}\\{1}", companyName, productName));
			if (!Directory.Exists(appDataRootFolder))
			{
				Directory.CreateDirectory(appDataRootFolder);
			}
		}

		public static string ProductName { get { return productName; } }

		public static string CompanyName { get { return companyName; } }

		public static string AppDataRootFolder { get { return appDataRootFolder; } }
	}
}
