public static class ProductConfiguration
{
	/// <summary>
	/// The build's version, as stamped on the assembly.
	/// </summary>
	public static string GetVersion()
	{
		return typeof(ProductConfiguration).Assembly.GetName().Version.ToString();
	}
}
