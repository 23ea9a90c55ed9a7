/*
 * Packs mods into the game's patch archive, a FAT index and a DAT data file found through the
 * configured game executable, and can roll that packing back. Work first calls Restore, which uses
 * the .bak file (the original DAT length, then a copy of the FAT) to return both files to their
 * saved state, then writes a new backup and loads the patch FAT. Each mod file is appended to the
 * end of the DAT and its FAT entry is added or replaced. Combine and partial files are first
 * merged with a base copy from the patch or common archive. The FAT is rewritten once, after the
 * loop.
 */
using System;
using System.IO;
using System.Xml;
using Gibbed.IO;
using System.Collections.Generic;
using System.ComponentModel;
using ManageLegion.Source.App;
using ManageLegion.Source.App.Config;
using ManageLegion.Source.Classes.Compression.Schemes;
using ManageLegion.Source.Classes.Files;
using ManageLegion.Source.Classes.Values.Hashes;

namespace ManageLegion.Source.Classes
{
    public static class PackLegion
	{
        /// <summary>
        /// Shared sink for status text; LogStatus assigns each message to its LogStr.
        /// </summary>
        public static PackReporter Reporter = new PackReporter();
		/// <summary>
		/// Set by Pack and used by Work, Cancel and the progress reports; each run replaces it with
		/// the caller's worker.
		/// </summary>
		private static BackgroundWorker BackgroundWorker;
		/// <summary>
		/// True when any mod file needs a base copy merged in; it decides whether the common
		/// archive is opened and whether the combine and partial branches run.
		/// </summary>
		private static bool NeedCombine;
		private static string PatchDatPath;
		private static string PatchFatPath;
		private static string PatchNfoPath;
		private static string PatchBakPath;
        /// <summary>
        /// All four paths come from the executable's folder: an executable at G\bin\game.exe gives
        /// G\bin\..\data_win64\patch.fat, and the .dat, .nfo and .bak paths change only the
        /// extension. Restore and Pack call this first because the static path fields are unset
        /// until it runs.
        /// </summary>
        private static void Setup()
		{
			PatchFatPath = Path.Combine(Path.GetDirectoryName(Configuration.Settings.Packing.GameExecutablePath), "..\\data_win64\\patch.fat");
			PatchDatPath = Path.ChangeExtension(PatchFatPath, "dat");
			PatchNfoPath = Path.ChangeExtension(PatchFatPath, "nfo");
			PatchBakPath = Path.ChangeExtension(PatchFatPath, "bak");
        }
        /// <summary>
        /// Returns 1 after restoring and deleting a backup, and 0 when no backup exists. The backup
        /// holds the original DAT length as an unsigned 64-bit value, followed by the full original
        /// FAT; this is the layout Work writes.
        /// </summary>
        public static int Restore()
        {
            Setup();
            if (File.Exists(PatchBakPath))
            {
                using (FileStream fileStream = File.OpenRead(PatchBakPath))
                {
                    ulong num = fileStream.ReadValueU64();
                    MemoryStream memoryStream = new MemoryStream();
                    // Everything after the 8-byte length is the saved FAT, and it is buffered
                    // before the live files are opened.
                    memoryStream.WriteFromStream(fileStream, fileStream.Length - fileStream.Position);
                    using (FileStream fileStream2 = File.Open(PatchDatPath, FileMode.Open, FileAccess.ReadWrite))
                    {
                        using (FileStream fileStream3 = File.Open(PatchFatPath, FileMode.Open, FileAccess.ReadWrite))
                        {
                            // Checked after both files are opened but before any write, so a zero
                            // length leaves the FAT and the DAT untouched.
                            if (num == 0uL)
                            {
                                throw new Exception("Corrupted backup: original DAT size is 0");
                            }
                            memoryStream.Seek(0L, SeekOrigin.Begin);
                            fileStream3.Seek(0L, SeekOrigin.Begin);
                            // Truncating first means a live FAT longer than the saved one leaves
                            // no trailing bytes.
                            fileStream3.SetLength(0L);
                            fileStream3.WriteFromStream(memoryStream, memoryStream.Length);
                            fileStream2.Seek(0L, SeekOrigin.Begin);
                            // Cutting the DAT back to its saved length drops the mod data that
                            // Work appends past the original end; earlier bytes are not rewritten.
                            fileStream2.SetLength((long)num);
                        }
                    }
                    Utility.Log("Backup restored");
                }
                // The backup and the .nfo are deleted only after both files were rewritten; an
                // exception above leaves the backup in place.
                File.Delete(PatchBakPath);
                if (File.Exists(PatchNfoPath))
                {
                    File.Delete(PatchNfoPath);
                }
                Utility.Log("Backup deleted");
                return 1;
            }
            return 0;
        }
		/// <summary>
		/// Rejects a null or empty mod list before anything on disk changes, and keeps the worker
		/// in a static field for Work and Cancel.
		/// </summary>
		public static void Pack(Mod[] mods, BackgroundWorker backgroundWorker, DoWorkEventArgs doWorkEventArgs)
		{
			Setup();
			if (mods == null || mods.Length == 0)
			{
				throw new Exception("Mod list is null or empty");
			}
			BackgroundWorker = backgroundWorker;
			Work(mods: mods, doWorkEventArgs: doWorkEventArgs);
		}
		private static void Work(Mod[] mods, DoWorkEventArgs doWorkEventArgs)
		{
			BackgroundWorker.ReportProgress(0);
			// Restoring first makes every pack start from the unmodded archive and deletes the old
			// backup, which the backup check further down requires to be gone.
			Restore();
			List<ModFile> modFiles = new List<ModFile>();
			foreach (Mod mod in mods)
			{
				mod.GetFiles();
				modFiles.AddRange(mod.Files);
				if (mod.Partial == null)
				{
					continue;
				}
				// Each partial entry becomes its own ModFile with Partial set, so it goes through
				// the XML edit branch instead of being packed as given.
				foreach (Partial.File file in mod.Partial.Files)
				{
					ModFile modFile = new ModFile(file.Path);
					modFile.Partial = file;
					modFiles.Add(modFile);
				}
			}
			// One combine or partial file is enough to need the common archive, so the scan stops
			// at the first one.
			foreach (ModFile modFile in modFiles)
			{
				if (modFile.UseCombine || modFile.Partial != null)
				{
					NeedCombine = true;
					break;
				}
			}
			LogStatus($"Packing {modFiles.Count} modded files...");
			string commonFatPath = Path.Combine(Path.GetDirectoryName(PatchFatPath), "common.fat");
			Utility.Log($"Patch archive: \n\t{PatchFatPath}\nCommon archive: \n\t{commonFatPath}");
			LogStatus("Deserializing Patch archive...");
			if (!File.Exists(PatchDatPath) || !File.Exists(PatchFatPath))
			{
				throw new FileNotFoundException("Patch archive path is invalid or does not exist!");
			}
			Fat fat = new Fat();
			ulong patchDatSize = 0uL;
			// File.Create below would overwrite an existing backup, so one found here stops the
			// run before the saved original is lost.
			if (File.Exists(PatchBakPath))
			{
				throw new Exception("Existing backup found - should not exist yet");
			}
			using (FileStream fileStream = File.OpenRead(PatchFatPath))
			{
				using (FileStream fileStream2 = File.Create(PatchBakPath))
				{
					DirectoryInfo directoryInfo = new DirectoryInfo(Path.GetDirectoryName(PatchDatPath));
					// The DAT length comes from the directory listing. For a 1000-byte DAT, the
					// backup starts with 1000 as 8 bytes, followed by the FAT bytes, which is what
					// Restore reads back.
					patchDatSize = (ulong)Array.Find(directoryInfo.GetFiles(), (FileInfo f) => f.Name == Path.GetFileName(PatchDatPath)).Length;
					LogStatus($"Patch DAT size: {patchDatSize}");
					fileStream2.WriteValueU64(patchDatSize);
					fileStream2.WriteFromStream(fileStream, fileStream.Length);
					LogStatus("Created backup");
				}
				// Copying into the backup left the FAT stream at its end, so it is rewound before
				// parsing.
				fileStream.Seek(0L, SeekOrigin.Begin);
				fat.Deserialize(fileStream);
			}
			LogStatus($"Patch entry count: {fat.SectionCompact.Items.Count}");
			// Stays null when no combining is needed; a using statement on a null resource simply
			// disposes nothing.
			Stream commonDatStream = null;
			Fat commonFat = new Fat();
			if (NeedCombine)
			{
				LogStatus("Deserializing Common archive...");
				string commonDatPath = Path.ChangeExtension(commonFatPath, "dat");
				if (!File.Exists(commonDatPath) || !File.Exists(commonFatPath))
				{
					throw new FileNotFoundException("Common archive does not exist!");
				}
				using (FileStream fileStream3 = File.OpenRead(commonFatPath))
				{
					commonFat.Deserialize(fileStream3);
				}
				commonDatStream = File.OpenRead(commonDatPath);
				LogStatus($"Common entry count: {commonFat.SectionCompact.Items.Count}");
			}
			using (commonDatStream)
			using (FileStream fileStream4 = File.Open(PatchDatPath, FileMode.Open, FileAccess.ReadWrite))
			{
				using (FileStream fileStream5 = File.Open(PatchFatPath, FileMode.Open, FileAccess.ReadWrite))
				{
					fileStream5.Seek(0L, SeekOrigin.Begin);
					fileStream4.Seek(0L, SeekOrigin.Begin);
					List<ulong> replacedCompactIds = new List<ulong>();
					List<ulong> addedCompactIds = new List<ulong>();
					List<ulong> replacedExtendedIds = new List<ulong>();
					List<ulong> addedExtendedIds = new List<ulong>();
					LogStatus("Writing input files...");
					// Cancelling breaks out of this loop, but the FAT is still reserialized with
					// the entries added so far.
					for (int i = 0; i < modFiles.Count; i++)
					{
						if (BackgroundWorker.CancellationPending)
						{
							Cancel(doWorkEventArgs);
							break;
						}
						ModFile modFile2 = modFiles[i];
						ulong fatEntryHash = GetFatEntryHash(modFile2.Path);
						Stream stream2 = modFile2.Stream;
						// A ModFile without a stream is tolerated here; the partial branch
						// replaces stream2 with the edited document.
						stream2?.Seek(0L, SeekOrigin.Begin);
						if (NeedCombine)
						{
							if (modFile2.UseCombine)
							{
								Stream stream3 = new MemoryStream();
								// Reads a 4-byte magic and a 2-byte version. Only a version 3 FCB
								// whose root has the expected name hash is merged; anything else
								// is exported and packed unchanged.
								uint magic = stream2.ReadValueU32(Endian.Little);
								uint version = stream2.ReadValueU16(Endian.Little);
								if (magic == Fcb.Magic && version == 3)
								{
									Fcb fcb = default(Fcb);
									fcb.Deserialize(stream2);
									if (fcb.root.NameHash == 2836347852u)
									{
										MemoryStream memoryStream2 = new MemoryStream();
										// The base copy comes from the patch archive first, then
										// from the common archive, and a file found in neither
										// throws. The compressed bytes are read from the entry's
										// offset in the matching DAT.
										FatEntry fatEntry = fat.GetEntry(fatEntryHash);
										FatEntry fatEntry2 = null;
										if (fatEntry != null)
										{
											ulong offset = (fatEntry.FatItemCompact.IsCompact ? fatEntry.FatItemCompact.Offset : fatEntry.FatItem.Offset);
											ulong compressedSize = (fatEntry.FatItemCompact.IsCompact ? fatEntry.FatItemCompact.CompressedSize : fatEntry.FatItem.CompressedSize);
											fileStream4.Seek((long)offset, SeekOrigin.Begin);
											// ReadToMemoryStream takes an int length, so sizes
											// above int.MaxValue are refused rather than
											// truncated.
											if (compressedSize > int.MaxValue)
											{
												throw new Exception("Patch base compressed size too big for integer");
											}
											memoryStream2 = fileStream4.ReadToMemoryStream((int)compressedSize);
											fatEntry2 = fatEntry;
											Console.WriteLine("Found combine base file in patch: " + modFile2.Path);
										}
										else
										{
											FatEntry entry = commonFat.GetEntry(fatEntryHash);
											if (entry != null)
											{
												ulong offset = (entry.FatItemCompact.IsCompact ? entry.FatItemCompact.Offset : entry.FatItem.Offset);
												ulong compressedSize = (entry.FatItemCompact.IsCompact ? entry.FatItemCompact.CompressedSize : entry.FatItem.CompressedSize);
												commonDatStream.Seek((long)offset, SeekOrigin.Begin);
												if (compressedSize > int.MaxValue)
												{
													throw new Exception("Common base compressed size too big for integer");
												}
												memoryStream2 = commonDatStream.ReadToMemoryStream((int)compressedSize);
												fatEntry2 = entry;
                                                Console.WriteLine("Found combine base file in common: " + modFile2.Path);
											}
										}
										if (fatEntry2 == null)
										{
											throw new Exception("Could not combine entry: " + modFile2.Path);
										}
										// Compression fields come from the compact item when it is
										// compact, otherwise from the extended item; this is the
										// same choice used for offset and size.
										ulong baseCompressedSize = (fatEntry2.FatItemCompact.IsCompact ? fatEntry2.FatItemCompact.CompressedSize : fatEntry2.FatItem.CompressedSize);
										byte baseScheme = (fatEntry2.FatItemCompact.IsCompact ? fatEntry2.FatItemCompact.CompressionScheme : fatEntry2.FatItem.CompressionScheme);
										ulong baseUncompressedSize = (fatEntry2.FatItemCompact.IsCompact ? fatEntry2.FatItemCompact.UncompressedSize : fatEntry2.FatItem.UncompressedSize);
										// Only scheme 0 (stored) and scheme 3 (LZ4LW) bases are
										// handled. For scheme 3 the output length must equal the
										// recorded uncompressed size; for example, a base recorded
										// as 4096 bytes that decompresses to 4000 throws.
										switch (baseScheme)
										{
											default:
												throw new InvalidDataException("Unsupported compression scheme");
											case 3:
												{
													int uncompressedSize = (int)baseUncompressedSize;
													LZ4LW.Decompress(memoryStream2, (int)baseCompressedSize, stream3, uncompressedSize);
													if ((int)stream3.Length != uncompressedSize)
													{
														throw new InvalidDataException("Decompression failed");
													}
													break;
												}
											case 0:
												stream3 = memoryStream2;
												break;
										}
										Fcb modFcb = default(Fcb);
										modFcb.Deserialize(stream2);
										Fcb baseFcb = default(Fcb);
										baseFcb.Deserialize(stream3);
										stream3.Close();
										MemoryStream memoryStream3 = new MemoryStream();
										// The mod's FCB is merged into the base, and the
										// serialized result replaces stream2, so the merged bytes,
										// not the mod's own, are exported and appended.
										baseFcb.Combine(modFcb);
										baseFcb.Serialize(memoryStream3);
										stream2 = memoryStream3;
										Utility.Log("Combined file: " + modFile2.Path);
									}
								}
								// Every UseCombine file is exported to the output folder, whether
								// or not it was merged.
								Export(stream2, modFile2.Path);
							}
							else if (modFile2.Partial != null)
							{
								// Partial files take the same base lookup and decompression as
								// combine files, then have XML edits applied to that base.
								Stream stream4 = new MemoryStream();
								MemoryStream memoryStream4 = new MemoryStream();
								FatEntry fatEntry3 = fat.GetEntry(fatEntryHash);
								FatEntry fatEntry4 = null;
								if (fatEntry3 != null)
								{
									ulong offset = (fatEntry3.FatItemCompact.IsCompact ? fatEntry3.FatItemCompact.Offset : fatEntry3.FatItem.Offset);
									ulong compressedSize = (fatEntry3.FatItemCompact.IsCompact ? fatEntry3.FatItemCompact.CompressedSize : fatEntry3.FatItem.CompressedSize);
									fileStream4.Seek((long)offset, SeekOrigin.Begin);
									if (compressedSize > int.MaxValue)
									{
										throw new Exception("Patch base compressed size too big for integer");
									}
									memoryStream4 = fileStream4.ReadToMemoryStream((int)compressedSize);
									fatEntry4 = fatEntry3;
								}
								else
								{
									FatEntry entry2 = commonFat.GetEntry(fatEntryHash);
									if (entry2 != null)
									{
										ulong offset = (entry2.FatItemCompact.IsCompact ? entry2.FatItemCompact.Offset : entry2.FatItem.Offset);
										ulong compressedSize = (entry2.FatItemCompact.IsCompact ? entry2.FatItemCompact.CompressedSize : entry2.FatItem.CompressedSize);
										commonDatStream.Seek((long)offset, SeekOrigin.Begin);
										if (compressedSize > int.MaxValue)
										{
											throw new Exception("Common base compressed size too big for integer");
										}
										memoryStream4 = commonDatStream.ReadToMemoryStream((int)compressedSize);
										fatEntry4 = entry2;
									}
								}
								if (fatEntry4 == null)
								{
									throw new Exception("Could not combine partial entry: " + modFile2.Path);
								}
								ulong baseCompressedSize = (fatEntry4.FatItemCompact.IsCompact ? fatEntry4.FatItemCompact.CompressedSize : fatEntry4.FatItem.CompressedSize);
								byte baseScheme = (fatEntry4.FatItemCompact.IsCompact ? fatEntry4.FatItemCompact.CompressionScheme : fatEntry4.FatItem.CompressionScheme);
								ulong baseUncompressedSize = (fatEntry4.FatItemCompact.IsCompact ? fatEntry4.FatItemCompact.UncompressedSize : fatEntry4.FatItem.UncompressedSize);
								switch (baseScheme)
								{
									default:
										throw new InvalidDataException("Unsupported compression scheme");
									case 3:
										{
											int uncompressedSize = (int)baseUncompressedSize;
											LZ4LW.Decompress(memoryStream4, (int)baseCompressedSize, stream4, uncompressedSize);
											if ((int)stream4.Length != uncompressedSize)
											{
												throw new InvalidDataException("Decompression failed");
											}
											break;
										}
									case 0:
										stream4 = memoryStream4;
										break;
								}
								// XmlDocument.Load reads from the current position, so the base is
								// rewound first.
								stream4.Position = 0L;
								MemoryStream memoryStream5 = new MemoryStream();
								XmlDocument xmlDocument = new XmlDocument();
								xmlDocument.Load(stream4);
								// Edits run in a fixed order: all adds, then removes, then
								// replaces. A remove XPath can therefore also match nodes that an
								// add just inserted.
								Partial.Add[] addElements = modFile2.Partial.AddElements.ToArray();
								foreach (Partial.Add add in addElements)
								{
									XmlNodeList nodes = add.Nodes;
									XmlNodeList xmlNodeList = xmlDocument.SelectNodes(add.XPath);
									foreach (XmlNode xmlNode in xmlNodeList)
									{
										foreach (XmlNode item3 in nodes)
										{
											// The nodes belong to the partial's own document, so
											// each one is deep-imported. Every matched target gets
											// its own copy; for example, 2 targets and 3 nodes
											// append 6 nodes.
											XmlNode newChild = xmlNode.OwnerDocument.ImportNode(item3, true);
											xmlNode.AppendChild(newChild);
										}
									}
								}
								Partial.Remove[] removeElements = modFile2.Partial.RemoveElements.ToArray();
								foreach (Partial.Remove remove in removeElements)
								{
									XmlNodeList xmlNodeList2 = xmlDocument.SelectNodes(remove.XPath);
									foreach (XmlNode xmlNode2 in xmlNodeList2)
									{
										xmlNode2.ParentNode.RemoveChild(xmlNode2);
									}
								}
								Partial.Replace[] replaceElements = modFile2.Partial.ReplaceElements.ToArray();
								foreach (Partial.Replace replace in replaceElements)
								{
									XmlNodeList xmlNodeList3 = xmlDocument.SelectNodes(replace.XPath);
									foreach (XmlNode oldChild in xmlNodeList3)
									{
										// A fresh import is made per match because one node
										// instance can have only one parent.
										oldChild.ParentNode.ReplaceChild(xmlDocument.ImportNode(replace.Node, true), oldChild);
									}
								}
								// The edited document becomes stream2; partial results are not
								// exported to the output folder.
								xmlDocument.Save(memoryStream5);
                                stream2 = memoryStream5;
								stream4.Close();
								Utility.Log("Combined partial file: " + modFile2.Path);
							}
						}
						// New data is always appended at the end of the DAT. The bytes of a
						// replaced entry stay in the file but are no longer referenced, and
						// Restore's truncation later removes all appended data.
						fileStream4.Seek(0L, SeekOrigin.End);
						ulong position = (ulong)fileStream4.Position;
						// Data is stored uncompressed: both sizes equal the stream length and the
						// scheme is 0.
						uint size = (uint)stream2.Length;
						byte scheme = 0;
						FatEntry fatEntry5 = new FatEntry
						{
							Id = fatEntryHash
						};
						// Offsets above 17179869183 get a compact item with SeekAndSize set to all
						// ones, plus a full extended item holding the offset and sizes. Lower
						// offsets get a compact item only.
						if (position > 17179869183L)
						{
							fatEntry5.FatItemCompact = new FatItemCompact
							{
								Id = fatEntryHash,
								SeekAndSize = ulong.MaxValue
							};
							fatEntry5.FatItem = new FatItem
							{
								Id = fatEntryHash,
								Offset = position,
								UncompressedSize = size,
								CompressedSize = size,
								CompressionScheme = scheme
							};
						}
						else
						{
							fatEntry5.FatItemCompact = new FatItemCompact(fatEntryHash, (uint)position, size, size, scheme);
						}
						Console.WriteLine("FAT entry: " + fatEntry5);
						// The id lists feed Reserialize.
						if (fat.SectionCompact.Items.ContainsKey(fatEntryHash))
						{
							// Replacing accepts only a non-compact new item; a compact one reaches
							// the throw below.
							if (!fatEntry5.FatItemCompact.IsCompact)
							{
								FatItemCompact existingItem = fat.SectionCompact.Items[fatEntryHash];
								if (existingItem.IsCompact)
								{
									// The existing entry had no extended item, so one is appended.
									// Its index is the count before the Add; for example, 5
									// extended items give index 5.
									fatEntry5.FatItemCompact.PackAndType = (uint)fat.SectionExtended.Items.Count;
									fat.SectionExtended.Items.Add(fatEntryHash, fatEntry5.FatItem);
									addedExtendedIds.Add(fatEntryHash);
								}
								else
								{
									// An existing extended item is overwritten in place and keeps
									// its index.
									fatEntry5.FatItemCompact.PackAndType = existingItem.PackAndType;
									fat.SectionExtended.Items[fatEntryHash] = fatEntry5.FatItem;
									replacedExtendedIds.Add(fatEntryHash);
								}
								// The new compact item keeps the existing item's FatOffset and
								// replaces it under the same id.
								fatEntry5.FatItemCompact.FatOffset = existingItem.FatOffset;
								fat.SectionCompact.Items[fatEntryHash] = fatEntry5.FatItemCompact;
								replacedCompactIds.Add(fatEntryHash);
							}
							else
							{
								throw new NotSupportedException("Attempted to replace entry with compact FAT item");
							}
						}
						else
						{
							// Adding likewise needs a non-compact item; a compact one throws.
							if (fatEntry5.FatItemCompact.IsCompact)
							{
								throw new NotSupportedException("Attempted to add compact FAT item");
							}
							fat.SectionExtended.Items.Add(fatEntryHash, fatEntry5.FatItem);
							// After the Add, Count − 1 is the new item's index, the same index the
							// replace path takes from the count before adding.
							fatEntry5.FatItemCompact.PackAndType = (uint)(fat.SectionExtended.Items.Count - 1);
							fat.SectionCompact.Items.Add(fatEntryHash, fatEntry5.FatItemCompact);
							addedCompactIds.Add(fatEntryHash);
							addedExtendedIds.Add(fatEntryHash);
						}
						stream2.Seek(0L, SeekOrigin.Begin);
						// The bytes land at the offset recorded in the FAT entry above, because
						// the DAT was sought to its end first.
						fileStream4.WriteFromStream(stream2, stream2.Length);
					}
					LogStatus("Serializing FAT...");
					fileStream5.Seek(0L, SeekOrigin.Begin);
					// The FAT is written once, from the start of the file, using the four id
					// lists.
					fat.Reserialize(fileStream5, replacedCompactIds.ToArray(), addedCompactIds.ToArray(), replacedExtendedIds.ToArray(), addedExtendedIds.ToArray());
				}
			}
			LogStatus($"New entry count: {fat.SectionCompact.Items.Values.Count}");
			if (NeedCombine)
			{
				// commonDatStream is opened only when NeedCombine is set.
				commonDatStream.Dispose();
				commonDatStream.Close();
			}
			BackgroundWorker.ReportProgress(100);
			LogStatus("Process finished successfully!");
		}

		/// <summary>
		/// Names of the form 0x… or __unknown/0x… are hex ids parsed directly; for example,
		/// "__unknown/0x1F" gives 0x1F after skipping 12 characters. Any other path is hashed with
		/// CRC64_WD2. The hash is computed first and then overwritten for hex names, and non-hex
		/// text after a prefix makes Parse throw.
		/// </summary>
		private static ulong GetFatEntryHash(string path)
		{
			ulong result = CRC64_WD2.Compute(path);
			if (path.StartsWith("0x"))
			{
				result = ulong.Parse(path.Substring(2), System.Globalization.NumberStyles.HexNumber);
			}
			else if (path.StartsWith("__unknown/0x"))
			{
				result = ulong.Parse(path.Substring(12), System.Globalization.NumberStyles.HexNumber);
			}
			return result;
		}

		/// <summary>
		/// This is float division, so a total of 0 yields infinity or NaN instead of throwing.
		/// </summary>
		private static float GetProgress(long current, long total)
		{
			return (float)current / total;
		}

		/// <summary>
		/// Setting Cancel tells the BackgroundWorker that the run was cancelled; progress is reset
		/// to 0.
		/// </summary>
		private static void Cancel(DoWorkEventArgs doWorkEventArgs)
		{
			BackgroundWorker.ReportProgress(0);
			doWorkEventArgs.Cancel = true;
		}

		private static void LogStatus(string text)
		{
            Reporter.LogStr = text;
        }
		
		/// <summary>
		/// Writes the stream to ModsFolderPath\output under the mod file's relative path, then
		/// restores the stream's position. The cast requires a MemoryStream, and ToArray writes the
		/// whole buffer regardless of Position.
		/// </summary>
		private static void Export(Stream stream, string path)
		{
			long position = stream.Position;
			string outputFolder = Path.GetFullPath(Path.Combine(Configuration.Settings.Data.ModsFolderPath, "output"));
			string path2 = Path.GetFullPath(Path.Combine(outputFolder, path));
			// The trailing separator stops a sibling folder such as output2 from passing the
			// prefix test. A path like ..\x resolves outside output and throws.
			string outputPrefix = outputFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!path2.StartsWith(outputPrefix, StringComparison.OrdinalIgnoreCase))
			{
				throw new Exception("Mod file path is outside the output folder: " + path);
			}
			string directoryName = Path.GetDirectoryName(path2);
			if (!Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			
			FileStream fileStream = File.Create(path2);
			fileStream.Write(((MemoryStream)stream).ToArray(), 0, (int)stream.Length);
			fileStream.Close();
			stream.Position = position;
		}
	}
}
