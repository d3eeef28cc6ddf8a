/*
 * A program to run, given by its path, arguments and whether it runs at user level;
 * CustomJobHelper writes it as JSON job files.
 */
namespace CymeNex.Common.Model.Exe
{
    public class ExeItem
    {
        public ExeItem(string name, string path, bool isUserLevel, string arguments)
        {
            Name = name;
            Path = path;
            IsUserLevel = isUserLevel;
            Arguments = arguments;
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public bool IsUserLevel { get; set; }
        public string Arguments { get; set; }
    }
}
