using System;
using System.Reflection;

namespace norsaRen
{
    /// <summary>
    /// Company, product and version of an assembly, as its attributes and name give them.
    /// </summary>
    public class AssemblyInfo
    {
        public AssemblyInfo(Assembly assembly)
        {
            AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            AssemblyProductAttribute product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            CompanyName = company != null ? company.Company : string.Empty;
            ProductName = product != null ? product.Product : string.Empty;
            Version = assembly.GetName().Version;
        }

        public string CompanyName { get; private set; }

        public string ProductName { get; private set; }

        public Version Version { get; private set; }
    }
}
