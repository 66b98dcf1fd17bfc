namespace InterSystems {

   /// General Build Info
   internal class BuildInfo {
      internal const string PRODUCT_NAME = "Cache'";
      internal const string COMPANY_NAME = "Contoso";
      internal const string CLIENT_VERSION = "2011.1.2.701";
      internal const string PRODUCT_VERSION = "2011.1.2.701.0";
      internal const string TRADEMARK = "Cache' " + "(TM)";
      /// <summary>
      /// These four numeric parts match the dotted CLIENT_VERSION string, and PRODUCT_VERSION adds
      /// a fifth zero part, so edit them together.
      /// </summary>
      internal const int MAJOR_VERSION = 2011;
      internal const int MINOR_VERSION = 1;
      internal const int MAINT_VERSION = 2;
      internal const int BUILD_NUMBER = 701;
      internal const string COMPILED_DATE = "Tue Oct 11 16:25:49 2011";

      internal const string COPYRIGHTSYMBOL = "Copyright";
      internal const string ENDCOPYRIGHT = "2011";
   }
}
