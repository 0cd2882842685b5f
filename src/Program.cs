/*
 * Expands library subroutine calls in a source program into inline code, producing a rewritten
 * source and a listing. Main reads the command-line options (library path, verbose tracing,
 * library dump, OS report), derives the .fpl listing and .fxo output paths beside the source file,
 * and then calls asm_it. asm_it copies ordinary source lines to both outputs. A line starting with
 * '@' names a library and a subroutine: asm_it loads that library's .fxl XML, binds the call's
 * arguments by position to the subroutine's declared params, and writes the subroutine's code with
 * params replaced and with labels and .MEM names suffixed by the call's line number. State lives
 * in static fields that Main fills before asm_it runs, and foundarg serves as a found flag in both
 * methods.
 */
namespace FXCorePreProc;

using theShuntingYard;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

/// <summary>
/// All state is static, so Main must set filename, outfile, cfile, libpath and myarch before asm_it
/// reads them.
/// </summary>
class Program
{
    /// <summary>
    /// Gates the call to asm_it at the end of Main; it starts true.
    /// </summary>
    static bool asmprg = true;
    /// <summary>
    /// Main sets this when the current argument is a recognised option, and asm_it sets it when a
    /// subroutine with the called name is found; each use resets it first.
    /// </summary>
    static bool foundarg = false;

    static bool do2exit = false;

    /// <summary>
    /// Main sets at most one of these three from the runtime OS check. They pick the help hint, the
    /// default path form and the platform name in the listing header.
    /// </summary>
    static bool isosx = false;
    static bool iswindows = false;
    static bool islinux = false;

    /// <summary>
    /// Turns on console tracing of parameter counts, bound params and expression tokens; set by
    /// -bloud.
    /// </summary>
    static bool bloud = false;

    /// <summary>
    /// The last command-line argument, used as given, relative to the working directory, to open
    /// the source.
    /// </summary>
    static string filename;
    /// <summary>
    /// Listing file path: the source's directory and base name with .fpl.
    /// </summary>
    static string outfile;
    /// <summary>
    /// Directory of the .fxl libraries. asm_it builds file names as libpath + name + ".fxl", so it
    /// must end in a separator. -d reuses it to hold the dumped file's name.
    /// </summary>
    static string libpath;
    /// <summary>
    /// Holds the source's full path briefly, then the .fxo output path that asm_it writes.
    /// </summary>
    static string cfile;

    /// <summary>
    /// CPU architecture label shown by -osdata and in the listing header.
    /// </summary>
    static string myarch;

    /// <summary>
    /// Build string shown in help and in the listing header.
    /// </summary>
    static string asmrel;

    /// <summary>
    /// Parses arguments left to right. -h, -osdata and -d print and exit at once, so later
    /// arguments are never examined. -l consumes the next argument, and any other argument must be
    /// the last one, which is the source file. Errors go to the console with exit code 1; a
    /// completed run exits with 0.
    /// </summary>
    static void Main(string[] args)
    {
        asmrel = "1.7.0.0";
        // The invariant culture fixes number formatting and the English month names in the listing
        // timestamps, whatever the user's locale.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            iswindows = true;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            isosx = true;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            islinux = true;
        }

        // The macOS Arm64 test must come before the plain Arm64 test, or Apple machines would be
        // labelled Arm64.
        if ((RuntimeInformation.OSArchitecture == Architecture.Arm64) && isosx)
        {
            myarch = "M1/Apple Silicon";
        }
        else if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
        {
            myarch = "Arm64";
        }
        else if (RuntimeInformation.OSArchitecture == Architecture.Arm)
        {
            myarch = "Arm32";
        }
        else if (RuntimeInformation.OSArchitecture == Architecture.X64)
        {
            myarch = "Intel 64-bit";
        }
        else if (RuntimeInformation.OSArchitecture == Architecture.X86)
        {
            myarch = "Intel 32-bit";
        }
        else
        {
            myarch = "Really confused";
        }

        // The default library path is the working directory, written with a trailing separator so
        // a file name can be appended directly.
        if (iswindows)
        {
            libpath = ".\\";
        }
        else
        {
            libpath = "./";
        }

        // With no arguments only a help hint is printed; the program name in it lacks .exe only on
        // macOS.
        if (args.Length.Equals(0))
        {
            Console.Write("For help use: ");
            if (isosx)
            {
                Console.WriteLine("FXCorePreProc -h");
            }
            else
            {
                Console.WriteLine("FXCorePreProc.exe -h");
            }

            Environment.Exit(0);
        } // no arguments passed

        // A lone -h is handled before the loop; the loop also accepts -h in any position.
        if ((args.Count().Equals(1)) && (args[0].Equals("-h", StringComparison.InvariantCultureIgnoreCase)))
        {
            help();
            Environment.Exit(0);
        } // -h for help

        for (int counter = 0; counter < args.Count(); counter++)
        {
            foundarg = false;

            if (args[counter].Equals("-h", StringComparison.InvariantCultureIgnoreCase))
            {
                help();
                Environment.Exit(0);
            } // -h for help

            // Prints OS and CPU details and exits without processing any file.
            if (args[counter].Equals("-osdata", StringComparison.InvariantCultureIgnoreCase))
            {
                // Get OS Version
                OperatingSystem os = Environment.OSVersion;

                // Display Current OS Information
                Console.WriteLine("Current OS Information:\n");
                Console.WriteLine("Platform: {0:G}", os.Platform);
                Console.WriteLine("Version String: {0}", os.VersionString);

                // Display Version Information
                Console.WriteLine("Version Information:");
                Console.WriteLine("   Major: {0}", os.Version.Major);
                Console.WriteLine("   Minor: {0}", os.Version.Minor);
                Console.WriteLine("Service Pack: '{0}'", os.ServicePack);

                Console.WriteLine("CPU: " + myarch);
                Environment.Exit(0);
            }

            // Only sets the flag; the source file is still required as the last argument.
            if (args[counter].Equals("-bloud", StringComparison.InvariantCultureIgnoreCase))
            {
                bloud = true;
                foundarg = true;
            } // enable Bloud mode

            if (args[counter].Equals("-l", StringComparison.InvariantCultureIgnoreCase))
            {
                foundarg = true;
                // Guards args[counter + 1], so -l given last reports an error instead of throwing.
                if ((counter + 1) >= args.Count())
                {
                    Console.WriteLine("ERROR: Missing library path");
                    Environment.Exit(1);
                }

                libpath = args[counter + 1];
                if (Directory.Exists(libpath))
                {
                    // Example: '-l libs' on Linux becomes 'libs/', so a later call to library 'fx'
                    // opens 'libs/fx.fxl'.
                    if (!Path.EndsInDirectorySeparator(libpath))
                    {
                        libpath += Path.DirectorySeparatorChar;
                    }
                    // Skips the path argument, so it is neither taken as the source file nor
                    // rejected as an unknown option.
                    counter++;
                    continue;
                }
                else
                {
                    Console.WriteLine("ERROR: Library path does not exist" + libpath);
                    Environment.Exit(1);
                }
            } // library path

            if (args[counter].Equals("-d", StringComparison.InvariantCultureIgnoreCase))
            {
                foundarg = true;
                if ((counter + 1) >= args.Count())
                {
                    Console.WriteLine("ERROR: Missing library name");
                    Environment.Exit(1);
                }

                // libpath holds the dumped file's name here; every path through this branch ends
                // the program.
                libpath = args[counter + 1];
                if (File.Exists(libpath))
                {
                    // The extension test is case-sensitive, so 'LIB.FXL' is rejected.
                    if (!libpath.EndsWith(".fxl"))
                    {
                        Console.WriteLine("ERROR: Library file name does not have proper extension");
                        Environment.Exit(1);
                    }
                    else
                    {
                        // Dump the library file and exit
                        XmlDocument xdoc = new XmlDocument();
                        // Expects a library root with name and desc children, plus sub elements
                        // each holding name, desc and param children. A missing element makes the
                        // InnerText access throw.
                        xdoc.Load(libpath);
                        // root node is library
                        Console.WriteLine("Library name: " + xdoc.SelectSingleNode("/library/name").InnerText);
                        Console.WriteLine("Library description: " + xdoc.SelectSingleNode("/library/desc").InnerText);
                        Console.WriteLine("Subroutines found:");
                        Console.WriteLine();
                        Console.WriteLine("-----------------------------------");

                        foreach (XmlNode subroutine in xdoc.SelectNodes("/library/sub"))
                        {
                            Console.WriteLine("Subroutine name: " + subroutine["name"].InnerText);
                            Console.WriteLine("Subroutine description: " + subroutine["desc"].InnerText);
                            Console.WriteLine();
                            //sub first child is name, second is description then rest are parameters until code

                            foreach (XmlElement Child in subroutine)
                            {
                                // Only param children are printed here; name, desc and code
                                // elements are passed over.
                                if (Child.Name.Equals("param", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Console.WriteLine("Parameter name: " + Child["name"].InnerText);
                                    Console.WriteLine("Parameter type: " + Child["type"].InnerText);
                                    Console.WriteLine("Parameter description: " + Child["desc"].InnerText);
                                    Console.WriteLine();
                                }
                            }

                            Console.WriteLine("-----------------------------------");
                        } // get sub

                        Environment.Exit(0);
                    }
                }
                else
                {
                    Console.WriteLine("ERROR: Library does not exist" + libpath);
                    Environment.Exit(1);
                }
            } // dump FXC lib file

            // An argument that is not an option is accepted only in last position, where it
            // becomes the source file.
            if (!foundarg)
            {
                // process here -- check for filename
                if (counter != args.Count() - 1)
                {
                    Console.WriteLine("ERROR: Invalid parameter: " + args[counter]);
                    Environment.Exit(1);
                }
            }
        } // process arguments

        if (do2exit)
        {
            Environment.Exit(0);
        }

        // The source file is always taken from the last argument.
        filename = args[args.Count() - 1];

        if (!File.Exists(filename))
        {
            Console.WriteLine("ERROR: File " + filename + " does not exist");
            Environment.Exit(1);
        }

        cfile = Path.GetFullPath(filename);

        // Both outputs go beside the source: '/work/my_prg.fxc' yields '/work/my_prg.fpl' for the
        // listing and '/work/my_prg.fxo' for the processed source.
        outfile = Path.GetDirectoryName(cfile) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(cfile) + ".fpl";
        cfile = Path.GetDirectoryName(cfile) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(cfile) + ".fxo";

        if (asmprg)
        {
            asm_it();
        }

        Environment.Exit(0);
    }

    /// <summary>
    /// Any of these characters in an operand sends it through expression substitution in asm_it.
    /// '-' is included, so a negative constant such as '-0.5' also goes that way.
    /// </summary>
    const string mathops = "+-*/()^|&";

    /// <summary>
    /// Streams the source once, line by line, writing the listing through sw and the processed
    /// source through sw2. If a library, subroutine or matching parameter count cannot be found, it
    /// writes an error to the listing and exits with code 1.
    /// </summary>
    private static void asm_it()
    {
        string curline;
        string localline;

        int linecounter = 0;

        string[] splitLine;

        string newinst = "";

        int parmis = 0;
        int parmshould = 0;

        string newparam;

        bool complex = false;

        // Rebuilt for each expansion. Maps an uppercase param name to its replacement text (the
        // call's argument, uppercased) and maps each .MEM name to its suffixed form.
        var recList = new Dictionary<string, string>();
        // Maps a param name to its declared type, or to "Internal mem" for .MEM names; shown in
        // the listing and in the trailing output comments.
        var typeList = new Dictionary<string, string>();
        // Maps a param name to its uppercased description.
        var descList = new Dictionary<string, string>();

        var memstatlist = new List<string>();
        // The .MEM names declared so far in the current expansion; WRDEL and the delay-register
        // opcodes rename operands found here.
        var labelsList = new List<string>();

        // Opcodes whose last operand is a label inside the subroutine.
        var specialjump = new List<string> { "JGEZ", "JNEG", "JNZ", "JZ", "JZC", "JMP" };
        // Opcodes whose first operand may name a .MEM block.
        var localjump = new List<string> { "WRDEL" };
        // Opcodes whose second operand may name a .MEM block.
        var delregs = new List<string> { "MACRD", "MACID", "MACHRD", "MACHID", "RDDEL", "APA", "APB", "APRA", "APRB", "CHR", "PITCH", "INTERP" };

        string nameCheck;

        // AutoFlush keeps what was written so far when a run stops on an error or an exception.
        StreamWriter sw = new StreamWriter(outfile) { AutoFlush = true };
        StreamWriter sw2 = new StreamWriter(cfile) { AutoFlush = true };

        // The header records build, platform, architecture and the resolved paths before any
        // source line is read.
        sw.WriteLine("********************************************************************************************************");
        sw.WriteLine("*  FXCore Preprocessor Listing File");
        sw.WriteLine("*  Preprocessor build: " + asmrel);
        sw.Write("*  Platform: ");
        if (iswindows)
        {
            sw.Write("Windows ");
        }
        else if (isosx)
        {
            sw.Write("OSX ");
        }
        else if (islinux)
        {
            sw.Write("Linux ");
        }
        else
        {
            sw.Write("Unknown ");
        }
        sw.Write("{0}",Environment.OSVersion.Version);
        sw.WriteLine(" - " + myarch);
        sw.WriteLine("*  Source File: " + filename);
        sw.WriteLine("*  Processed Source File: " + cfile);
        sw.WriteLine("*  Library Path: " + Path.GetFullPath(libpath));
        sw.WriteLine("*  This listing file: " + outfile);
        sw.WriteLine("********************************************************************************************************" + Environment.NewLine);

        // Start and end timestamps bracket the listing.
        sw.WriteLine("Start processing at " + DateTime.Now.ToString("dd MMMM yyyy H:mm:ss zzz") + Environment.NewLine);

        //Read the source file
        StreamReader sr = new StreamReader(filename);
        // linecounter is the 1-based source line number. It appears in error messages and is the
        // suffix that keeps labels and .MEM names from different calls apart.
        while ((curline = sr.ReadLine()) != null)
        {
            linecounter++;
            // Trimming lets a call be indented; the untrimmed line is the one echoed.
            localline = curline.Trim();
            if (localline.StartsWith("@", StringComparison.InvariantCultureIgnoreCase))
            {
                // start processing
                sw.WriteLine("Expanding: " + curline);
                // In the output the call itself survives only as a comment, followed by its
                // expansion.
                sw2.WriteLine("// " + curline);

                // From here on foundarg means that a subroutine matching this call was found.
                foundarg = false;

                // Regex.Split cuts at every ';' or '//', and element 0 is the text before the
                // first marker: '@fx.gain(r0) ; boost' gives '@fx.gain(r0) '.
                string[] SplitComment = Regex.Split(localline, ";" + "|" + "\\/\\/");
                
                SplitComment[0] = SplitComment[0].Trim();
                
                // strip off the '@'
                SplitComment[0] = SplitComment[0].Substring(1, SplitComment[0].Length - 1);
                // split main line into library and sub declare
                string[] LibSub;

                // Splits at the first '.' only: "@lib.sub(a,b)" becomes "lib" and "sub(a,b)". A
                // call with no '.' or no '(' is reported as an error.
                LibSub = SplitComment[0].Split(".", 2, StringSplitOptions.None);
                if (LibSub.Length < 2 || !LibSub[1].Contains('('))
                {
                    sw.WriteLine("ERROR: Expected @library.sub(...) at line " + linecounter.ToString() + " : " + curline);
                    sw.Close();
                    Environment.Exit(1);
                }

                // sanity check to make sure the library file is there
                if (File.Exists(libpath + LibSub[0] + ".fxl") == false)
                {
                    // The offending line is written to the listing before the error.
                    sw.WriteLine(curline);
                    sw.WriteLine("ERROR: Failed to find library: " + libpath + LibSub[0] + ".fxl");
                    sw.Close();
                    Environment.Exit(1);
                }

                //No surprises here, remove white space from the sub parameters
                LibSub[1] = Regex.Replace(LibSub[1], @"\s+", "");

                string[] LibSubP;

                // Splits at the first '(' only: 'gain(r0,k)' gives 'gain' and 'r0,k)'.
                LibSubP = LibSub[1].Split("(", 2, StringSplitOptions.None);

                // Removes every ')', leaving the bare comma-separated argument list.
                LibSubP[1] = Regex.Replace(LibSubP[1], @"\)", "");
                string[] parmmatch;

                // at this point LibSubP[0] is the sub name and LibSubP[1] is the parameter list

                 parmmatch = LibSubP[1].Length == 0 ? Array.Empty<string>() : LibSubP[1].Split(",");

                // This counts comma-separated pieces; an empty list, as in "sub()", counts as zero.
                parmshould = parmmatch.Length;
                if (bloud)
                {
                    Console.WriteLine("Calling parameter count: " + parmshould);
                }

                // The library file is loaded again from disk for each call.
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(libpath + LibSub[0] + ".fxl");

                // root node is library
                if (LibSub[0].Equals(xdoc.SelectSingleNode("/library/name").InnerText) == false)
                {
                    // The library's name element must equal the name used in the call, compared
                    // case-sensitively, so a file declaring 'FX' is rejected for a call to '@fx.'.
                    sw.WriteLine("ERROR: Library name " + xdoc.SelectSingleNode("/library/name").InnerText + " in " + LibSub[0] + ".fxl does not match file name");
                    sw.Close();
                    Environment.Exit(1);
                }

                // go through all the sub routines and find the one
                foreach (XmlNode subroutine in xdoc.SelectNodes("/library/sub"))
                {
                    // match sub name
                    if (subroutine["name"].InnerText.Equals(LibSubP[0]))
                    {
                        // The sub loop does not stop at a match, so each sub with this name
                        // (compared case-sensitively) is expanded in document order, each with
                        // freshly cleared tables.
                        foundarg = true;

                        // right found match sub

                        parmis = 0; // should match parmshould

                        // The parameter tables and labelsList are rebuilt for every matched sub,
                        // so .MEM names registered in one expansion do not carry into the next.
                        recList.Clear();
                        typeList.Clear();
                        descList.Clear();
                        labelsList.Clear();

                        // Declared params bind to the call's arguments by position: the first
                        // param takes the first argument, and so on.
                        foreach (XmlElement parameter in subroutine.SelectNodes("param"))
                        {
                            // populate lists
                            if (parmis >= parmshould)
                            {
                                // Reached when the subroutine declares more params than the call
                                // supplies; the check comes before parmmatch is indexed. Because
                                // whitespace was stripped, 'f(a b)' arrives as the single argument
                                // 'ab', which is why the missing-comma hint is given.
                                Console.WriteLine("ERROR: Parameter counts do not match at line " + linecounter.ToString() + " : " + curline);
                                Console.WriteLine("Check for a missing comma between parameters in program source");
                                sw.WriteLine("ERROR: Parameter counts do not match at line " + linecounter.ToString() + " : " + curline);
                                sw.WriteLine("Check for a missing comma between parameters in program source");
                                sw.Close();
                                Environment.Exit(1);
                            }

                            // Dictionary.Add throws if a subroutine declares the same param name
                            // twice. Names and arguments are uppercased to match the uppercased
                            // code lines.
                            recList.Add(parameter.SelectSingleNode("name").InnerText.ToUpper(), parmmatch[parmis].ToUpper());
                            typeList.Add(parameter.SelectSingleNode("name").InnerText.ToUpper(), parameter.SelectSingleNode("type").InnerText.ToUpper());
                            descList.Add(parameter.SelectSingleNode("name").InnerText.ToUpper(), parameter.SelectSingleNode("desc").InnerText.ToUpper());
                            parmis++;
                            if (bloud)
                            {
                                Console.WriteLine("Added parameter : " + parameter.SelectSingleNode("name").InnerText.ToUpper());
                            }
                        } // available params

                        // parmis now counts the params actually bound.
                        parmis = recList.Count();
                        if (bloud)
                        {
                            Console.WriteLine("Function parameter count: " + parmis);
                        }

                        // Pushes console trace and listing text out before the count check that
                        // may exit.
                        Console.Out.Flush();
                        sw.Flush();

                        // Catches the opposite case, a call with more arguments than params: three
                        // arguments against two params gives 3 != 2.
                        if (parmshould != parmis)
                        {
                            Console.WriteLine("ERROR: Parameter counts do not match at line " + linecounter.ToString() + " : " + curline);
                            sw.WriteLine("ERROR: Parameter counts do not match at line " + linecounter.ToString() + " : " + curline);
                            sw.Close();
                            Environment.Exit(1);
                        }
                        
                        // OK time to replace lines...

                        var codeNode = subroutine.SelectSingleNode("code");

                        // The listing shows each binding as 'NAME : ARGUMENT : TYPE'.
                        sw.WriteLine("Matching:");

                        foreach (KeyValuePair<string, string> kvp in recList)
                        {
                            sw.WriteLine(kvp.Key + " : " + kvp.Value + " : " + typeList[kvp.Key]);
                        }

                        // Code lines are split on LF or CRLF, so libraries saved with either line
                        // ending work.
                        string[] Lines = Regex.Split(codeNode.InnerText, "\\r?\\n");
                        // Each code line is first normalised: uppercased, commas turned into
                        // spaces, a space put after each ':' and whitespace runs reduced to one.
                        // 'loop:add r0,r1 ;x' becomes 'LOOP: ADD R0 R1 ;X', and comment stripping
                        // then leaves 'LOOP: ADD R0 R1'.
                        foreach (string cline in Lines) {

                            //Strip extra spaces, we want single spaces
                            string ucline = Regex.Replace(Regex.Replace(Regex.Replace(cline.ToUpper().Trim(), ",", " "), ":", ": "), @"\s+", " ");

                            // Strip comments
                            string[] SplitComment2 = Regex.Split(ucline, ";" + "|" + "\\/\\/");
                            SplitComment2[0] = SplitComment2[0].Trim();
                            // Blank and comment-only code lines write nothing to the output.
                            if (SplitComment2[0].Length > 0)
                            {
                                // Lines starting with '.' are directives, handled in the else
                                // branch; all other lines are instructions.
                                if (!(SplitComment2[0].StartsWith(".", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    // A null separator array splits on whitespace, and the limit
                                    // of two keeps the first token apart from the rest of the
                                    // line.
                                    splitLine = SplitComment2[0].Split((char[])null, 2);

                                    if (splitLine[0].Contains(":"))
                                    {
                                        // Drops the trailing ':' to get the bare label name.
                                        nameCheck = splitLine[0].Trim().Substring(0, splitLine[0].Trim().Length - 1);
                                        splitLine[0] = nameCheck + "_" + linecounter.ToString() + ": ";

                                        if (splitLine.Count() > 1)
                                        {
                                            sw2.Write(splitLine[0]);
                                            SplitComment2[0] = splitLine[1];
                                        }
                                        else
                                        {
                                            sw2.WriteLine(splitLine[0]);
                                            continue;
                                        }

                                    }//check for label

                                    string[] parse2;
                                    // Commas are already gone, so this splits on single spaces:
                                    // parse2[0] is the opcode and the rest are operands.
                                    parse2 = Regex.Split(SplitComment2[0], @",|\s+");

                                    // For these jumps the target is taken as the last operand and
                                    // gets the same "_line" suffix as the labels above, so it
                                    // lands on the label inside this expansion: "JMP LOOP" on line
                                    // 12 becomes "JMP LOOP_12".
                                    if (specialjump.Contains(parse2[0].Trim()))
                                    {
                                        // add "_####" to unique line number number

                                        parse2[parse2.Length - 1] = parse2[parse2.Length - 1].Trim() + "_" + linecounter.ToString();

                                    }//match special jump

                                    if (localjump.Contains(parse2[0].Trim()))
                                    {
                                        if (parse2[1].EndsWith("#") | parse2[1].EndsWith("!"))
                                        {
                                            newparam = parse2[1].Substring(0, parse2[1].Length - 1);
                                        }
                                        else
                                        {
                                            newparam = parse2[1];
                                        }

                                        // The exact Contains test gates the loop. After a match
                                        // newparam carries the suffix, so later entries no longer
                                        // equal it.
                                        if (labelsList.Contains(newparam.Trim()))
                                        {
                                            foreach (String s in labelsList)
                                            {
                                                if (s.Equals(newparam, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    newparam = newparam + "_" + linecounter.ToString();
                                                    if (parse2[1].EndsWith("#") | parse2[1].EndsWith("!"))
                                                    {
                                                        newparam += parse2[1].Substring(parse2[1].Length - 1);
                                                    }
                                                        parse2[1] = newparam;
                                                    
                                                }
                                            }
                                        }

                                    }

                                    //check local wrdels, resolve memory addresses

                                    if (delregs.Contains(parse2[0].Trim()))
                                    {
                                        // Lines with these opcodes need at least two operands,
                                        // since parse2[2] is read. It is renamed the same way, so
                                        // 'RDDEL R0 BUF#' becomes 'RDDEL R0 BUF_7#'.
                                        if (parse2[2].EndsWith("#") | parse2[2].EndsWith("!"))
                                        {
                                            newparam = parse2[2].Substring(0, parse2[2].Length - 1);
                                        }
                                        else
                                        {
                                            newparam = parse2[2];
                                        }

                                        if (labelsList.Contains(newparam.Trim()))
                                        {
                                            foreach (String s in labelsList)
                                            {
                                                if (s.Equals(newparam, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    newparam = newparam + "_" + linecounter.ToString();
                                                    if (parse2[2].EndsWith("#") | parse2[2].EndsWith("!"))
                                                    {
                                                        newparam += parse2[2].Substring(parse2[2].Length - 1);
                                                    }
                                                    parse2[2] = newparam;
                                                    
                                                }
                                            }
                                        }

                                    }

                                    //now match and replace the line

                                    newinst = "";

                                    // Substitution starts at index 1, so the opcode is never
                                    // replaced.
                                    for (int nch = 1; nch < parse2.Length; nch++)
                                    {
                                        // An operand containing an operator character is
                                        // tokenised, so each param name inside the expression can
                                        // be replaced.
                                        if (parse2[nch].IndexOfAny(mathops.ToCharArray()) >= 0)
                                        {
                                            complex = false;
                                            
                                            // newinst collects notes that end up in the trailing
                                            // comment of the output line.
                                            newinst += " Complex equation substitution";
                                            localline = parse2[nch];
                                            // A '.L' or '.U' ending is removed before tokenising
                                            // and restored at the end from the last two characters
                                            // of the original operand.
                                            if (localline.ToUpper().EndsWith(".L") || localline.ToUpper().EndsWith(".U"))
                                            {
                                                localline = localline.Substring(0, localline.Length - 2);
                                                complex = true;
                                            }

                                            // A new parser is created for each expression operand.
                                            var parser = new ShuntingYard();
                                            TextReader reader = new StringReader(localline);
                                            var tokens = parser.Tokenize(reader);
                                            parser.ShuntingYardParse(tokens);

                                            List<ShuntingYard.Token> tklst = new();

                                            // Variable tokens that name a param are replaced by
                                            // its argument; every other token is kept as it is.
                                            foreach (var token in tokens)
                                            {
                                                if (bloud)
                                                {
                                                    Console.WriteLine("Token: " + token.ToString());
                                                }

                                                if (token.Type.Equals(ShuntingYard.TokenType.Variable))
                                                {
                                                    if (recList.ContainsKey(token.Value))
                                                    {
                                                        tklst.Add(new(ShuntingYard.TokenType.Variable, recList[token.Value.Trim()]));
                                                    }
                                                    else
                                                    {
                                                        tklst.Add(new(token.Type, token.Value));
                                                    }
                                                }
                                                else
                                                {
                                                    tklst.Add(new(token.Type, token.Value));
                                                }
                                            }
                                            newparam = "";
                                            // Token values are joined with no separator: if the
                                            // tokens are GAIN, * and 2 and GAIN is bound to K1,
                                            // the operand becomes 'K1*2'.
                                            foreach (ShuntingYard.Token tks in tklst)
                                            {
                                                newparam = newparam + tks.Value;
                                            }

                                            if (complex)
                                            {
                                                // Restores the stripped ending, so 'GAIN*2.L' ends
                                                // as 'K1*2.L'.
                                                newparam = newparam + parse2[nch].Substring(parse2[nch].Length - 2);
                                                complex = false;
                                            }

                                            parse2[nch] = newparam;
                                        }//match math op

                                        // Plain substitution: a trailing '#' or '!' is set aside,
                                        // the rest is looked up as a param name, and the marker is
                                        // put back, so 'K#' with K bound to R5 becomes 'R5#'.
                                        if (parse2[nch].EndsWith("#") | parse2[nch].EndsWith("!"))
                                        {
                                            newparam = parse2[nch].Substring(0, parse2[nch].Length - 1);
                                        }
                                        else
                                        {
                                            newparam = parse2[nch];
                                        }

                                        if (recList.ContainsKey(newparam.Trim()))
                                        {
                                            newinst = newinst + "matching " + newparam.Trim() + " with " + recList[newparam.Trim()] + " type " + typeList[newparam.Trim()] + " -- ";
                                            if (parse2[nch].EndsWith("#") | parse2[nch].EndsWith("!"))
                                            {
                                                parse2[nch] = recList[newparam.Trim()] + parse2[nch].Substring(parse2[nch].Length - 1);
                                            }
                                            else
                                            {
                                                parse2[nch] = recList[newparam.Trim()];
                                            }
                                        }

                                    }

                                    // Writes the tokens space-separated, with one comma before the
                                    // last token: ['ADD','R0','R1'] prints 'ADD R0 , R1 ' and
                                    // ['MOV','A','B','C'] prints 'MOV A B , C '. A two-token line
                                    // gets no comma.
                                    parmis = parse2.Length;

                                    foreach (string pp in parse2)
                                    {
                                        sw2.Write(pp + " ");
                                        parmis--;
                                        if (parmis == 1 & parse2.Length > 2)
                                        {
                                            sw2.Write(", ");
                                        }
                                    }


                                    // Each expanded instruction carries a trailing comment naming
                                    // the library, the subroutine and any substitutions.
                                    sw2.WriteLine("   // from library: " + LibSub[0] + " -- subroutine: " + LibSubP[0] + " -- " + newinst);
                                }//look for directives
                                else
                                {
                                    //check and handle directives
                                    newinst = "";
                                        //handle according to directive

                                    if (SplitComment2[0].StartsWith(".MEM", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        string[] parse3;
                                        parse3 = Regex.Split(SplitComment2[0], @",|\s+");
                                        labelsList.Add(parse3[1].Trim());
                                        recList.Add(parse3[1].Trim(), parse3[1].Trim() + "_" + linecounter.ToString());
                                        typeList.Add(parse3[1].Trim(), "Internal mem");
                                        descList.Add(parse3[1].Trim(), "");
                                        parse3[1] = parse3[1].Trim() + "_" + linecounter.ToString();

                                        if (recList.ContainsKey(parse3[2].Trim()))
                                        {
                                            newinst = newinst + "matching " + parse3[2].Trim() + " with " + recList[parse3[2].Trim()] + " type " + typeList[parse3[2].Trim()] + " -- ";
                                            parse3[2] = recList[parse3[2].Trim()];
                                        }

                                        // Directive tokens are written with spaces only, without
                                        // the comma the instruction path adds.
                                        foreach (string ppp in parse3)
                                        {
                                            sw2.Write(ppp + " ");
                                        }
                                        sw2.WriteLine("   // from library: " + LibSub[0] + " -- subroutine: " + LibSubP[0] + " -- " + newinst);
                                    }//local memory

                                    // A .SREG line keeps its tokens, except that the third token,
                                    // parse3[2], is replaced when it names a param. Directives
                                    // other than .MEM and .SREG write nothing to the output.
                                    if (SplitComment2[0].StartsWith(".SREG", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        //ignore starting addr, replace with local address
                                        string[] parse3;
                                        parse3 = Regex.Split(SplitComment2[0], @",|\s+");
                                        
                                        //we'll only replace the last parameter & just handling one for now: staticsettings r/w start machineaddress -- new in 1.4.4.2

                                        if (recList.ContainsKey(parse3[2].Trim()))
                                        {
                                            newinst = newinst + "matching " + parse3[2].Trim() + " with " + recList[parse3[2].Trim()] + " type " + typeList[parse3[2].Trim()] + " -- ";
                                            parse3[2] = recList[parse3[2].Trim()];
                                        }

                                        foreach (string ppp in parse3)
                                        {
                                            sw2.Write(ppp + " ");
                                        }
                                        sw2.WriteLine("   // from library: " + LibSub[0] + " -- subroutine: " + LibSubP[0] + " -- " + newinst);
                                    }//specific register set


                                }

                            }
                        } // get code lines
                    } // matched sub
            } //find sub

                // Reached when no sub in the library has the called name, and the run stops here.
                if (!foundarg)
                    {
                        sw.WriteLine("ERROR: Failed to find subroutine " + LibSubP[0] + " in library " + LibSub[0]);
                        sr.Close();
                        sw.Close();
                        sw2.Close();
                        Environment.Exit(1);
                    }
                    else
                    {
                        // A blank line follows the end marker, separating the expansion from the
                        // next source line.
                        sw2.WriteLine("// end inclusion library " + LibSub[0] + " --  subroutine " + LibSubP[0] + Environment.NewLine);
                    }

                    
                    // end processing push directive
            } // if "@"
            else
            {
                // process line and push to second
                sw.WriteLine(curline);
                // Lines that are not calls pass unchanged to both the listing and the output.
                sw2.WriteLine(curline);

            }
        }

        sw.WriteLine(Environment.NewLine + "End processing at " + DateTime.Now.ToString("dd MMMM yyyy H:mm:ss zzz"));
        // On the normal path, all three streams are closed only here.
        sw.Close();

        sr.Close();
        sw2.Close();
    }

    /// <summary>
    /// Prints usage using the running executable's file name.
    /// </summary>
    private static void help()
    {
        string pname = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
        Console.Write("FXCore Preprocessor " + asmrel + " Help" + Environment.NewLine);
        Console.Write("Usage: " + pname + " -l LibraryPath filename OR -d library_file.fxl" + Environment.NewLine);

        Console.Write("-l LibraryPath : Set the path to the .fxl libraries" + Environment.NewLine);

        Console.Write("After assembly the preprocessor will write a .lst file showing any errors and a new source file in the form filename.fxo." + Environment.NewLine);

        Console.Write("Example: " + pname + " -l C:\\Users\\name\\FXCoreLibs my_prg.fxc" + Environment.NewLine);
        Console.Write("will result in the files my_prg_proc.lst and my_prg.fxo being generated which can then be run through the assembler" + Environment.NewLine);

        Console.WriteLine("-d library_file.fxl : Dump the name, description, subroutines and parameters from a library file.");
    }
}
