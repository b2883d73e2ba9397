namespace ExporterModelo {
  /// <summary>
  /// Version numbers and update-info addresses returned by the external commands.
  /// </summary>
  public static class GlobalVars {
    public static string VERSION = "1.8.8";
    public static string M3DVERSION = "1.1.0";
    public static string MXVERSION = "3.0.0";

    /// <summary>
    /// The US and CN addresses select regional update info; the commands return them as they are,
    /// without fetching them.
    /// </summary>
    public static string US_ENDPOINT = "http://plugin.exporter.example/info/revit.json";
    public static string CN_ENDPOINT = "http://plugin-cn.exporter.example/info/revit_cn.json";

    /// <summary>
    /// The GraphQL address of the multi-file upload; the environment variable
    /// MODELO_GRAPHQL_ENDPOINT replaces it when set.
    /// </summary>
    public static string GRAPHQL_ENDPOINT =
      System.Environment.GetEnvironmentVariable("MODELO_GRAPHQL_ENDPOINT") ?? "https://portal.example/graphql";
  }
}
