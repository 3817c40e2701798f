using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace Brarovo.Front.Api.MelraVik {}

/// <summary>
/// Capture metadata from the assembly produced by this project.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly {
	/// <summary>
	/// The commit ID from git under which this version of MelraVik/MelraVik was built.
	/// </summary>
	internal const string GitCommitId = "f4b69d37bc47cf11b3cce5b31a4dbcb373ba7880";

	/// <summary>
	/// The date of the commit with which the "MelraVik/MelraVik" project was last changed.
	/// (This is the author date, in UTC).
	/// </summary>
	internal static readonly DateTime GitCommitAuthorDate = new DateTime(639307795300000000L, DateTimeKind.Utc);

	/// <summary>
	/// The date of the latest commit originating from this repo clone.
	/// (This is the committer date, in UTC).
	/// </summary>
	internal static readonly DateTime GitCommitDate = new DateTime(639307795300000000L, DateTimeKind.Utc);

	/// <summary>
	/// The name of the assembly.
	/// </summary>
	internal const string AssemblyName = "Brarovo.Front.Api.MelraVik";

	/// <summary>
	/// The configuration used to build this assembly (e.g. "Debug" or "Release").
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The version of the assembly file.
	/// </summary>
	internal const string AssemblyFileVersion = "1.0.115.62646";

	/// <summary>
	/// The full semantic version of this build (including Git commit height and optional prerelease tag).
	/// </summary>
	internal const string AssemblyInformationalVersion = "1.0.115+f4b69d37bc";

	/// <summary>
	/// A simple version of <see cref="AssemblyInformationalVersion"/>.
	/// </summary>
	internal const string AssemblyVersion = "1.0.0.0";

	/// <summary>
	/// A value indicating whether the build was produced along with a public release.
	/// </summary>
	internal const bool IsPublicRelease = true;

	/// <summary>
	/// A value indicating whether this build is not a final release (including Git commit height and prerelease tag).
	/// </summary>
	internal const bool IsPrerelease = false;

	/// <summary>
	/// The title of the assembly.
	/// </summary>
	internal const string AssemblyTitle = "Brarovo.Front.Api.MelraVik";

	/// <summary>
	/// The root namespace of assemblies produced by this project.
	/// </summary>
	internal const string RootNamespace = "Brarovo.Front.Api.MelraVik";
}
