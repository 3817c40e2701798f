#pragma warning disable
using System;

namespace MelraVik.Common
{
	/// <summary>
	/// Provides compile-time constant information about the object product being built.
	/// </summary>
	static class ThisAssembly
	{
		/// <summary>
		/// Specifies the current Configuration (Release or Debug).
		/// </summary>
		internal const string AssemblyConfiguration = "Release";
		/// <summary>
		/// The file version of the object product.
		/// </summary>
		internal const string AssemblyFileVersion = "1.0.24.25754";
		/// <summary>
		/// The informational version of the object product (typically in SemVer format).
		/// </summary>
		internal const string AssemblyInformationalVersion = "1.0.24+649ae28408";
		/// <summary>
		/// The name of the object product.
		/// </summary>
		internal const string AssemblyName = "MelraVik.Common";
		/// <summary>
		/// The version of the object product.
		/// </summary>
		internal const string AssemblyVersion = "1.0.0.0";
		/// <summary>
		/// The last Git commit id associated with the build, if any.
		/// </summary>
		internal const string GitCommitId = "649ae28408e21f1db55ebb948b60329eea243f0a";
		/// <summary>
		/// The date of the last Git commit, if any.
		/// </summary>
		internal static readonly DateTime GitCommitDate = new DateTime(639069346940000000L, DateTimeKind.Utc);
		/// <summary>
		/// The date of the last Git commit author, if any.
		/// </summary>
		internal static readonly DateTime GitCommitAuthorDate = new DateTime(639069346320000000L, DateTimeKind.Utc);
		/// <summary>
		/// Indicates whether the object product is a pre-release package.
		/// </summary>
		internal const bool IsPrerelease = false;
		/// <summary>
		/// Indicates whether the object product is a release version, like a stable build or a release candidate.
		/// </summary>
		internal const bool IsPublicRelease = true;
		/// <summary>
		/// The root namespace of the object product.
		/// </summary>
		internal const string RootNamespace = "MelraVik.Common";
	}
}
