using System;
using System.Reflection;

namespace DNN3DSelect
{
  /// <summary>
  /// Provides quick and unified access of the application product information.
  /// </summary>
  internal sealed class ProductInfo
  {
    public static ProductInfo Instance
    {
      get
      {
        lock (guard)
        {
          if (instance == null)
          {
            instance = new ProductInfo();
          }
          return instance;
        }
      }
    }

    public string ProductName
    {
      get { return productName; }
    }

    public string Version
    {
      get { return productVersion; }
    }

    public string CompanyName
    {
      get { return companyName; }
    }

    public string Copyright
    {
      get { return copyright; }
    }

    private static ProductInfo instance = null;
    private static readonly object guard = new object();

    /// <summary>
    /// These defaults last only where the constructor finds no matching attribute; the version is
    /// read unconditionally, so its default never shows.
    /// </summary>
    private readonly string productName = "Unknown product";
    private readonly string productVersion = "1.0.0.0";
    private readonly string copyright = "Copyright © 2022, Unknown company";
    private readonly string companyName = "Unknown company";

    private ProductInfo()
    {
      // product name
      Assembly assembly = typeof(ProductInfo).Assembly;
      AssemblyTitleAttribute nameAttribute =
        Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute)) as AssemblyTitleAttribute;
      if (nameAttribute != null)
      {
        productName = nameAttribute.Title;
      }

      // product version
      productVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

      // copyright
      AssemblyCopyrightAttribute copyrightAttribute =
        Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute))
          as AssemblyCopyrightAttribute;
      if (copyrightAttribute != null)
      {
        copyright = copyrightAttribute.Copyright;
      }

      // company name
      AssemblyCompanyAttribute companyAttribute =
        Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute))
          as AssemblyCompanyAttribute;
      if (companyAttribute != null)
      {
        companyName = companyAttribute.Company;
      }
    }
  }
}
