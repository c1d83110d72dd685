// Stand-in for the fo-dicom 5 library (FellowOakDicom), which no package registry serves here. It keeps to what
// ShareBehaviorBase calls: DicomFile.Open, Dataset.AddOrUpdate for the four patient tags, and DicomFile.Save.
// Save hands the rewrite to dcmtk's dcmodify (Debian package dcmtk), which keeps every other element, pixel data included,
// unless the file was opened with FileReadOption.SkipLargeTags.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FellowOakDicom
{
	/// <summary>
	/// How fo-dicom reads large elements. SkipLargeTags leaves out the elements over 64 KiB (fo-dicom's default large-object
	/// size), such as the pixel data of most images, so that Save writes the file without them; the others keep the whole file.
	/// </summary>
	public enum FileReadOption
	{
		Default,
		ReadLargeOnDemand,
		SkipLargeTags,
		ReadAll
	}

	public sealed class DicomTag
	{
		public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010, "PN");
		public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020, "LO");
		public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030, "DA");
		public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040, "CS");

		private DicomTag(ushort group, ushort element, string vr)
		{
			Group = group;
			Element = element;
			ValueRepresentation = vr;
		}

		internal ushort Group { get; }

		internal ushort Element { get; }

		internal string ValueRepresentation { get; }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:X4},{1:X4})", Group, Element);
		}
	}

	public class DicomDataset
	{
		// Values to write on save, by tag, already in their DICOM text form.
		private readonly Dictionary<DicomTag, string> changes = new Dictionary<DicomTag, string>();

		internal DicomDataset()
		{
		}

		internal IEnumerable<KeyValuePair<DicomTag, string>> Changes
		{
			get { return changes; }
		}

		/// <summary>Sets the tag to the values (several values are joined with '\'); it is added if the file lacks it.</summary>
		public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values)
		{
			if (tag == null)
				throw new ArgumentNullException(nameof(tag));

			var texts = new List<string>();
			if (values != null)
			{
				foreach (var value in values)
					texts.Add(ToDicomText(tag, value));
			}

			changes[tag] = string.Join("\\", texts);
			return this;
		}

		private static string ToDicomText(DicomTag tag, object value)
		{
			switch (value)
			{
				case null:
					return string.Empty;
				case string text:
					return text;
				case DateTime date:
					return tag.ValueRepresentation == "DA"
						? date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
						: date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
				case Enum code:
					return code.ToString().ToUpperInvariant();
				case IFormattable formattable:
					return formattable.ToString(null, CultureInfo.InvariantCulture);
				default:
					return value.ToString();
			}
		}
	}

	public class DicomFile
	{
		private const int LargeObjectSize = 64 * 1024;

		private readonly byte[] content;
		private readonly List<string> skippedTags = new List<string>();

		private DicomFile(byte[] content)
		{
			this.content = content;
			Dataset = new DicomDataset();
		}

		public DicomDataset Dataset { get; }

		/// <summary>Reads the whole file; only SkipLargeTags drops elements, so otherwise Save may write back over the same path.</summary>
		public static DicomFile Open(string fileName, FileReadOption readOption = FileReadOption.Default)
		{
			if (fileName == null)
				throw new ArgumentNullException(nameof(fileName));

			var file = new DicomFile(File.ReadAllBytes(fileName));
			if (readOption == FileReadOption.SkipLargeTags)
				file.skippedTags.AddRange(LargeTags(fileName));

			return file;
		}

		// The top-level elements longer than LargeObjectSize, as dcmdump lists them without loading long values.
		private static IEnumerable<string> LargeTags(string fileName)
		{
			var startInfo = new ProcessStartInfo("dcmdump") { UseShellExecute = false, RedirectStandardOutput = true };
			startInfo.ArgumentList.Add("-q");
			startInfo.ArgumentList.Add("-M");
			startInfo.ArgumentList.Add(fileName);

			using (var process = Process.Start(startInfo))
			{
				var tags = new List<string>();
				foreach (var line in process.StandardOutput.ReadToEnd().Split('\n'))
				{
					var match = Regex.Match(line, @"^(\([0-9a-fA-F]{4},[0-9a-fA-F]{4}\)) .*#\s*(\d+),");
					if (match.Success && long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) > LargeObjectSize)
						tags.Add(match.Groups[1].Value);
				}

				process.WaitForExit();
				return tags;
			}
		}

		/// <summary>
		/// Writes the file as opened, with the dataset changes applied by dcmodify. The result goes to a temporary
		/// file next to the target first and replaces the target only when dcmodify succeeded.
		/// </summary>
		public void Save(string fileName)
		{
			if (fileName == null)
				throw new ArgumentNullException(nameof(fileName));

			var target = Path.GetFullPath(fileName);
			var temporary = Path.Combine(Path.GetDirectoryName(target), "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");

			try
			{
				File.WriteAllBytes(temporary, content);
				RunDcmodify(temporary, target);
				File.Move(temporary, target, true);
			}
			finally
			{
				if (File.Exists(temporary))
					File.Delete(temporary);
			}
		}

		private void RunDcmodify(string path, string target)
		{
			var startInfo = new ProcessStartInfo("dcmodify")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true
			};

			startInfo.ArgumentList.Add("-nb");
			var anyChange = false;
			foreach (var tag in skippedTags)
			{
				// -e erases the element that was not read.
				startInfo.ArgumentList.Add("-e");
				startInfo.ArgumentList.Add(tag);
				anyChange = true;
			}

			foreach (var change in Dataset.Changes)
			{
				// -i inserts the element or overwrites it if present.
				startInfo.ArgumentList.Add("-i");
				startInfo.ArgumentList.Add(change.Key + "=" + change.Value);
				anyChange = true;
			}

			if (!anyChange)
				return;

			startInfo.ArgumentList.Add(path);

			Process process;
			try
			{
				process = Process.Start(startInfo);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Could not start dcmodify; install dcmtk (apt-get install dcmtk).", ex);
			}

			using (process)
			{
				Task<string> output = process.StandardOutput.ReadToEndAsync();
				var error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				output.Wait();

				if (process.ExitCode != 0)
				{
					var message = string.IsNullOrWhiteSpace(error) ? output.Result : error;
					throw new IOException($"dcmodify failed with exit code {process.ExitCode} while saving {target}: {message.Trim()}");
				}
			}
		}
	}
}
