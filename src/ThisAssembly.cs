#pragma warning disable

#pragma warning restore

using System.Reflection;

[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.146.9529")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.0.1.40896";
    internal const string AssemblyInformationalVersion = "1.0.1-beta+9fc0528e61";
    internal const string AssemblyName = "iikoConnectorForSymelin";
    internal const string AssemblyTitle = "iikoConnectorForSymelin";
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string GitCommitId = "9fc0528e617edc5535db609f4e54c8297ffea17a";
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(638657995160000000L, System.DateTimeKind.Utc);
    internal const bool IsPrerelease = true;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "iikoConnectorForSymelin";
}
