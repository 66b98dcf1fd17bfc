// ***********************************************************************
// AssemblyInfo.cs
//
// Stamps the generator with the build info.
// ***********************************************************************

using System.Reflection;

using InterSystems;

[assembly: AssemblyCompany(BuildInfo.COMPANY_NAME)]
[assembly: AssemblyProduct(BuildInfo.PRODUCT_NAME)]
[assembly: AssemblyTrademark(BuildInfo.TRADEMARK)]
[assembly: AssemblyCopyright(BuildInfo.COPYRIGHTSYMBOL + " " + BuildInfo.ENDCOPYRIGHT + " " + BuildInfo.COMPANY_NAME)]
[assembly: AssemblyVersion(BuildInfo.CLIENT_VERSION)]
[assembly: AssemblyFileVersion(BuildInfo.CLIENT_VERSION)]
[assembly: AssemblyInformationalVersion(BuildInfo.PRODUCT_VERSION)]
