using System;

/// <summary>
/// Provides access to the compile-time constants exposed by Nerdbank.GitVersioning
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
static class ThisAssembly
{
    /// <summary>
    /// The AssemblyFileVersion.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.157.41423";
    /// <summary>
    /// The AssemblyInformationalVersion.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.157+a1cfd29a7a";
    /// <summary>
    /// The value of the MSBuild MSBuildProjectName property or the root namespace.
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.Api.MelraVik";
    /// <summary>
    /// The value of the MSBuild AssemblyTitle property or the computed value if one was not explicitly provided.
    /// </summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.MelraVik";
    /// <summary>
    /// The value of the MSBuild AssemblyVersion property.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    /// <summary>
    /// The Git commit ID.
    /// </summary>
    internal const string GitCommitId = "a1cfd29a7ac36788c4adadabdfe79c2c8dd2e91f";
    /// <summary>
    /// The author date (ISO 8601) of the HEAD Git commit.
    /// </summary>
    internal static readonly DateTime GitCommitAuthorDate = new DateTime(639329997820000000L, DateTimeKind.Utc);
    /// <summary>
    /// The committer date (ISO 8601) of the HEAD Git commit.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639329997820000000L, DateTimeKind.Utc);

    /// <summary>
    /// The value of the MSBuild Configuration property.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The value of the MSBuild RootNamespace property.
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.Api.MelraVik";
    /// <summary>
    /// Whether the build is a pre-release (such as alpha, beta, or RC) build or not.
    /// </summary>
    internal const bool IsPrerelease = false;
    /// <summary>
    /// Whether the build is a public release or not.
    /// </summary>
    internal const bool IsPublicRelease = true;
}
