/*
 * Static helpers that put files into zip archives. zipFiles and zipFile delete any existing output
 * and build a new archive with SharpZipLib, reading each input fully into memory and storing it
 * under its bare file name; addFilesToZipFile and addFileToZipFile open an existing archive with
 * System.IO.Compression in update mode and append entries. A null or empty output path makes the
 * create helpers return without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;

namespace BRINOFEN {
    class mxZipHelper {
        public static void zipFiles(IList<string> inFiles, string outZipFile) {
            //Create the output file if not exit
            if (string.IsNullOrEmpty(outZipFile))
                return;
            if (File.Exists(outZipFile)) File.Delete(outZipFile);

            using (ZipOutputStream zip = new ZipOutputStream(File.Create(outZipFile))) {
                // Zip64 off keeps the classic zip format with its 32-bit size fields.
                zip.UseZip64 = UseZip64.Off;
                // Each entry is named by its file name only, so inputs from different folders with
                // the same name produce entries with the same name.
                for (int j = 0; j < inFiles.Count(); j++) {
                    using (FileStream sReader = File.Open(inFiles[j], FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        byte[] content = new byte[sReader.Length]; //one step approach.
                        sReader.Read(content, 0, content.Length);
                        ZipEntry zipEntry = new ZipEntry(new FileInfo(inFiles[j]).Name);
                        zip.PutNextEntry(zipEntry);
                        zip.Write(content, 0, content.Length);
                        sReader.Close();
                    }
                }
                zip.Finish();
                zip.Close();
            }
        }

        public static void zipFile(string inFile, string outZipFile) {
            //Create the output file if not exit
            if (string.IsNullOrEmpty(outZipFile))
                return;
            if (File.Exists(outZipFile)) File.Delete(outZipFile);

            using (ZipOutputStream zip = new ZipOutputStream(File.Create(outZipFile))) {
                zip.UseZip64 = UseZip64.Off;
                using (FileStream sReader = File.Open(inFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    byte[] content = new byte[sReader.Length]; //one step approach.
                    sReader.Read(content, 0, content.Length);
                    ZipEntry zipEntry = new ZipEntry(new FileInfo(inFile).Name);
                    zip.PutNextEntry(zipEntry);
                    zip.Write(content, 0, content.Length);
                    sReader.Close();
                }
                zip.Finish();
                zip.Close();
            }
        }

        public static void addFilesToZipFile(IList<string> filepaths, string zipFilepath) {
            // FileMode.Open needs the archive to exist already; zipFiles or zipFile can create it
            // first.
            using (var zipToOpen = new FileStream(zipFilepath, FileMode.Open))
            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update)) {
                foreach (string filepath in filepaths) {
                    // Only a backslash counts as a separator, so a path written with forward
                    // slashes keeps its folders in the entry name.
                    int pos = filepath.LastIndexOf("\\");
                    string filename;
                    if (pos != -1) {
                        filename = filepath.Substring(pos + 1);
                    }
                    else {
                        filename = filepath;
                    }
                    // CreateEntry does not replace an existing entry with the same name, so adding
                    // a file twice leaves two entries.
                    var entry = archive.CreateEntry(filename);
                    using (FileStream sReader = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Stream entryStream = entry.Open()) {
                        sReader.CopyTo(entryStream);
                    }
                }
            }
        }

        public static void addFileToZipFile(string filepath, string zipFilepath) {
            using (var zipToOpen = new FileStream(zipFilepath, FileMode.Open))
            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update)) {
                int pos = filepath.LastIndexOf("\\");
                string filename;
                if (pos != -1) {
                    filename = filepath.Substring(pos + 1);
                }
                else {
                    filename = filepath;
                }
                var entry = archive.CreateEntry(filename);
                using (FileStream sReader = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Stream entryStream = entry.Open()) {
                    sReader.CopyTo(entryStream);
                }
            }
        }
    }
}
