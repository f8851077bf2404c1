/*
 * Parses arguments into options, then runs the organizer command; on parse failure it prints each
 * error instead.
 */
using PhotoFileOrganizer;

using CommandLine;

class Program
{
    static void Main(string[] args)
    {
        Parser.Default.ParseArguments<FileOrganizerOptions>(args)
            .WithParsed(opts =>
            {
                // Catches constructor exceptions, such as an empty or nonexistent input path, and
                // prints them.
                try
                {
                    FileOrganizerCommand command = new FileOrganizerCommand(opts);
                    command.Execute();
                }
                catch(Exception e)
                {
                    Console.WriteLine(e);
                }
            })
            .WithNotParsed(errs =>
            {
                foreach (var err in errs)
                {
                    Console.WriteLine(err);
                }
            });
    }
}
