using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Directory = System.IO.Directory;

namespace PhotoFileOrganizer;

/// <summary>
/// Moves every file under the input folder into output/yyyy/MM, first by metadata date, then
/// whatever is left by file creation date.
/// </summary>
internal class FileOrganizerCommand
{
    public FileOrganizerCommand(FileOrganizerOptions options)
    {
        // The input folder must exist, but the output folder need not; missing output folders are
        // created on the first move.
        if(string.IsNullOrEmpty(options.InputPath) || !Directory.Exists(options.InputPath))
        {
            throw new Exception("null input path");
        }
        if(string.IsNullOrEmpty(options.OutputPath))
        {
            throw new Exception("null output path");
        }
        this.InputPath = options.InputPath;
        this.OutputPath = options.OutputPath;
    }

    public string InputPath { get; }
    public string OutputPath { get; }

    public void Execute()
    {
        try
        {
            // Order matters: files moved by metadata date are gone from the input folder, so the
            // second pass only sees files the first pass could not place or skipped as duplicates.
            OrganizeFilesByExif(InputPath, OutputPath);
            OrganizeFilesByCreationDate(InputPath, OutputPath);
        }
        catch(Exception e)
        {
            Console.WriteLine(e);
        }
    }

    private void OrganizeFilesByExif(string rootFolder, string saveRootFolder)
    {
        string[] files = Directory.GetFiles(rootFolder, "*", SearchOption.AllDirectories);
        foreach (string file in files)
        {
            try
            {
                // Get the Exif information of the image using MetadataExtractor
                var metadataDirectories = ImageMetadataReader.ReadMetadata(file);
                // Stays empty until a tag yields text; each later GetExifTag call returns at once
                // once it is set, so the first tag found wins.
                string value = string.Empty;
                GetExifTag(metadataDirectories, ExifDirectoryBase.TagDateTime, ref value);
                GetExifTag(metadataDirectories, ExifDirectoryBase.TagDateTimeOriginal, ref value);
                GetExifTag(metadataDirectories, ExifDirectoryBase.TagDateTimeDigitized, ref value);

                // Check if the Exif information contains a valid date
                if (string.IsNullOrEmpty(value))
                {
                    throw new Exception("can not read exif");
                }

                // parsing the date from the image metadata
                DateTime date = DateTime.ParseExact(value, "yyyy:MM:dd HH:mm:ss", null);

                // complete the full destination directory path
                string destinationFolder = Path.Combine(saveRootFolder, $"{date:yyyy}", $"{date:MM}");

                // Move the file to the destination folder
                MoveFileToFolder(file, destinationFolder);
            }
            catch (Exception ex)
            {
                // Handle any errors that occurred while reading the Exif information
                Console.WriteLine("Failed to read Exif information for file: " + file + ". Error: " + ex.Message);
            }
        }
    }

    private void OrganizeFilesByCreationDate(string rootFolder, string saveRootFolder)
    {
        string[] files = Directory.GetFiles(rootFolder, "*", SearchOption.AllDirectories);
        foreach (string file in files)
        {
            try
            {
                // Get the creation date of the file
                DateTime creationDate = File.GetCreationTime(file);

                // complete the full destination directory path
                string destinationFolder = Path.Combine(saveRootFolder, $"{creationDate:yyyy}", $"{creationDate:MM}");

                // Move the file to the destination folder
                MoveFileToFolder(file, destinationFolder);
            }
            catch (Exception ex)
            {
                // One file that cannot be moved does not stop the rest
                Console.WriteLine("Failed to move file: " + file + ". Error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// A file whose name already exists at the destination is left in place, so duplicates stay in
    /// the input folder.
    /// </summary>
    private void MoveFileToFolder(string filePath, string destinationFolder)
    {
        // Create the destination folder if it does not exist
        if (!Directory.Exists(destinationFolder))
        {
            Directory.CreateDirectory(destinationFolder);
        }

        // Move the file to the destination folder
        string fileName = Path.GetFileName(filePath);
        string destinationPath = Path.Combine(destinationFolder, fileName);

        // ensure no duplicate
        if(File.Exists(destinationPath) is false)
        {
            File.Move(filePath, destinationPath);
            Console.WriteLine("Moved file " + fileName + " to " + destinationFolder);
        }
        else
        {
            Console.WriteLine("File " + fileName + " already exists in " + destinationFolder);
        }
    }

    /// <summary>
    /// Searches only ExifSubIfdDirectory entries and leaves a non-empty result untouched.
    /// </summary>
    private void GetExifTag(IReadOnlyList<MetadataExtractor.Directory> directories,int tag, ref string result)
    {
        if (!string.IsNullOrEmpty(result))
        {
            return;
        }
        foreach (var subIfdDirectory in directories.OfType<ExifSubIfdDirectory>())
        {
            var value = subIfdDirectory.GetDescription(tag);
            if (!string.IsNullOrEmpty(value))
            {
                result = value;
                return;
            }
        }
    }
}
