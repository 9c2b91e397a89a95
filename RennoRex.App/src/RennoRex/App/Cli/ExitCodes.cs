using RennoRex.Machine.Roms;
using RennoRex.Platform;

namespace RennoRex.App.Cli;

/// <summary>The exit codes of <c>ace</c> and what they mean.</summary>
public static class ExitCodes
{
	/// <summary>Normal end.</summary>
	public const int Ok = 0;

	/// <summary>The command line is not valid.</summary>
	public const int BadArguments = 2;

	/// <summary>A required file is missing or unusable, or a --dry-run check found a problem.</summary>
	public const int MissingFiles = 3;

	/// <summary>A failure discovered while running.</summary>
	public const int RuntimeFailure = 4;

	/// <summary>The codes and what they mean, for help and generated documentation.</summary>
	public static readonly (int Code, string Meaning)[] Descriptions =
	[
		(Ok, "normal end"),
		(BadArguments, "bad command line"),
		(MissingFiles, "a required file is missing or unusable"),
		(RuntimeFailure, "runtime failure"),
	];

	/// <summary>
	/// Whether <paramref name="e"/> is one of the failures <c>ace</c> reports by its type:
	/// the native library or the platform cannot be started, or a file is not usable.
	/// </summary>
	public static bool IsExpected(Exception e) =>
		e is DllNotFoundException or PlatformException or InvalidDataException or FileNotFoundException
			or DirectoryNotFoundException or NotSupportedException
			or EntryPointNotFoundException or BadImageFormatException
			or FormatException or IOException or RomLoadException;

	/// <summary>The exit code of <c>ace</c> when a working game could not be started.</summary>
	/// <remarks>
	/// Failures that point at a file that is missing (or unusable) are exit 3 like the check
	/// of the command line before them. Everything else is exit 4.
	/// </remarks>
	public static int Classify(Exception e) => e switch
	{
		DllNotFoundException
			or BadImageFormatException
			or EntryPointNotFoundException
			or FileNotFoundException
			or DirectoryNotFoundException
			or RomLoadException
			or InvalidDataException
			or FormatException => MissingFiles,
		_ => RuntimeFailure,
	};
}
