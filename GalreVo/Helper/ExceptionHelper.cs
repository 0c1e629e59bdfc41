/*
 * Logging helpers. DeleteOldFiles deletes each file in libraryPath whose full path does not
 * contain newFile as a substring.
 */
using System.IO;
using System;
using GalreVo.Constants;
using GalreVo.Models;

namespace GalreVo.Helper
{
    public class ExceptionHelper
    {
        public static void GenerateLog(string message, string type = "Error")
        {
        }

        private static void DeleteOldFiles(string libraryPath, string newFile)
        {
            foreach (string filePath in Directory.GetFiles(libraryPath))
            {
                // The match is a substring test on the full path, so if newFile occurs in the
                // directory path itself, no file is deleted.
                if (!filePath.Contains(newFile))
                {
                    File.Delete(filePath);
                }
            }
        }
    }
}
