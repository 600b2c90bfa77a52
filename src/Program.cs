/*
 * Command-line tool that writes a firmware image and a USB descriptor block to devices found in
 * boot-loader mode. Main parses switches into static flags, PopulateDevicesList fills
 * BootLoaderDevices from Hid_9260collection, and each pass of the programming loop hands one
 * device to ProgramFromBootLoader. That method installs a driver through Install.bat when the
 * device has no FlashBurnerDriverPath, gets the combined image from GetDescriptorsBuffer, and
 * sends it with DeviceIoControl. Descriptor settings live in static fields shared by Main,
 * GetDescriptorsFromFile and GetDescriptorsBuffer, so the descriptors file must be loaded and the
 * serial set before the buffer is built.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Text;
using System.Management;


namespace FlashBurner
{
    class Program
    {
        private Guid FlashBurnerDriverGuid = new Guid("{8AAC99C3-2701-4547-9985-543101CB5147}");

        //Descriptors configuration
        public static bool BOT_Enable = true;
        /// <summary>
        /// UAS_Enable and HID_Enable decide whether GetDescriptorsBuffer appends the UAS and HID
        /// descriptor sets; GetDescriptorsFromFile can overwrite both from a descriptors file.
        /// </summary>
        public static bool UAS_Enable = true;
        public static bool HID_Enable = false;
        /// <summary>
        /// Shared descriptor sets that GetDescriptorsBuffer concatenates in this order: base, BOT,
        /// then UAS and HID when enabled.
        /// </summary>
        public static BaseDescriptors BaseDesc = new BaseDescriptors();
        public static BOT_Descriptors BOTdesc = new BOT_Descriptors();
        public static UAS_Descriptors UASdesc = new UAS_Descriptors();
        public static HID_Descriptors HIDdesc = new HID_Descriptors();

        /// <summary>
        /// Overwritten by GetDescriptorsFromFile when the descriptors file has a matching line;
        /// these defaults hold when no /d file is given or the key is absent.
        /// </summary>
        public static bool DeviceIsSelfPowered = true;
        public static bool RemoteWakeUpCapable = false;
        /// <summary>
        /// True unless the /iid switch is given.
        /// </summary>
        public static bool USeDieIDinSerNum = true;
        /// <summary>
        /// Set by the registry Environment value or by the /9260 switch, both of which happen
        /// before BaseDesc is rebuilt in Main.
        /// </summary>
        public static bool TUSB9260_Environment = false;

        public static HidAccess.HID_TransferTypes TransferType = HidAccess.HID_TransferTypes.InterruptTransfer; 
        //Device stuffs
        private static Hid_9260collection HidCollection = null;
        /// <summary>
        /// Boot-loader devices from the last scan. PopulateDevicesList replaces or empties it, and
        /// its order is both the instance numbering printed by /p and the index that /s selects.
        /// </summary>
        private static List<Hid_9260device> BootLoaderDevices = new List<Hid_9260device>();

        //Firmware configuration
        private static string FirmwarePath = "";
        private static string DescriptorsFilePath = "";
        private static string SelectedDevicePath = "";
        /// <summary>
        /// Checked against the 64-character limit while parsing, and for hex-only characters later
        /// in Main.
        /// </summary>
        private static string CustomSerialNumber = "";
        private static int SpecificDeviceIndex = 0;

        //General variables
        private static bool RAMorNotFlash = false;
        /// <summary>
        /// Set only after /f passes its extension and size checks; without it Main programs nothing
        /// and returns 1.
        /// </summary>
        private static bool FirmwareSelected = false;
        private static bool SpecificDevice = false;
        private static bool SpecificPath = false;
        private static bool LoadDescriptors = false;
        private static bool UseSpecificSerialNumber = false;
        private static bool AutomaticSerialNumber = false;
        /// <summary>
        /// Keeps the programming loop polling even when no devices are present; Main rejects it
        /// together with /s or /sp.
        /// </summary>
        private static bool LoopExecution = false;

        private static bool ContinueAfterSleeping = false;
        private static System.Timers.Timer WaitTimer = new System.Timers.Timer();

        /// <summary>
        /// Built during /f parsing for .HEX files and read again in GetDescriptorsBuffer, which
        /// relies on it being non-null whenever the firmware extension is .HEX.
        /// </summary>
        private static Hex2bin HexFile = null;

        /// <summary>
        /// Returns 0 only when a firmware file was accepted and every programming attempt
        /// succeeded; every other path, including /p or /? on their own, returns 1.
        /// </summary>
        static int Main(string[] args)
        {
            int RetVal = 1;
            uint DefaultMaxHexSize = 65535;

            Microsoft.Win32.RegistryKey rkProgram = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\CalteZa\TUSB926x CL Burner\Options");

            // If the key or the value is missing, the flag stays false unless /9260 sets it.
            if (rkProgram != null)
            {
                string Environment = (string)rkProgram.GetValue("Environment");
                if (Environment == "TUSB9260")
                {
                    TUSB9260_Environment = true;
                }
            }


            //Arguments flow control boolean
            bool ArgumentsOK = true;

            PrintAssemblyInfo();

            //Process the command line arguments
            for (int i = 0; i < args.Length; i++)
            {
                string CurrentArgument = args[i];

                // Switches that take a value advance i themselves, so the loop's own increment
                // then steps past the value; CheckNextArgument confirms the value exists.
                switch (CurrentArgument)
                {
                    case "/s":
                        Console.Write("/s - Selected Device = ");
                        try
                        {
                            i++;
                            if (CheckNextArgument(i, args.Length))
                            {
                                // Convert.ToInt32 throws on text such as "abc"; the catch prints
                                // the message and marks the arguments bad instead of ending the
                                // program.
                                SpecificDeviceIndex = Convert.ToInt32(args[i]);
                                Console.WriteLine(SpecificDeviceIndex.ToString());
                                SpecificDevice = true;
                            }
                            else
                            {
                                ArgumentsOK = false;
                            }
                        }
                        catch(Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                            ArgumentsOK = false;
                        }
                        break;
                    case "/sp":
                        Console.Write("/sp - Selected Device Path = ");
                        i++;
                        if (CheckNextArgument(i, args.Length))
                        {
                            SelectedDevicePath = args[i];
                            Console.WriteLine(SelectedDevicePath);
                            SpecificPath = true;
                        }
                        else
                        {
                            ArgumentsOK = false;
                        }
                        break;
                    case "/f":
                        Console.Write("/f - Firmware File = ");
                        i++;
                        if (CheckNextArgument(i, args.Length))
                        {
                            FirmwarePath = args[i];

                            FileInfo FI = new FileInfo(FirmwarePath);
                            // The extension is compared upper-cased, so .bin and .hex pass in any
                            // letter case, unlike the case-sensitive .desc check further down.
                            string FileExtension = FI.Extension.ToUpper();

                            if (File.Exists(FirmwarePath))
                            {
                                if (FileExtension == ".BIN" || FileExtension == ".HEX")
                                {
                                    if (FileExtension == ".BIN")
                                    {
                                        // .BIN files are limited by their size on disk: 65535
                                        // bytes passes, 65536 fails.
                                        if (FI.Length > DefaultMaxHexSize)
                                        {
                                            WriteErrorMessage("Firmware file is too big. The firmware file must be under " + (DefaultMaxHexSize+1) + " bytes.");
                                            ArgumentsOK = false;
                                            // break leaves the switch here, so FirmwareSelected
                                            // stays false.
                                            break;
                                        }
                                    }
                                    else if (FileExtension == ".HEX")
                                    {
                                        // A .HEX file is parsed now to check its records and learn
                                        // the size of its binary content; the same HexFile object
                                        // supplies the bytes later.
                                        HexFile = new Hex2bin(FirmwarePath);
                                        String ErrorData = String.Empty;
                                        ushort HexSize = 0;
                                        if (HexFile.VerifyFile(ref ErrorData, ref HexSize))
                                        {
                                            if (HexSize > DefaultMaxHexSize)
                                            {
                                                WriteErrorMessage("Firmware file is too big. The firmware content must be under " + (DefaultMaxHexSize + 1) + " bytes.");
                                                ArgumentsOK = false;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            WriteErrorMessage("Error processing the file." + ErrorData);
                                            ArgumentsOK = false;
                                            break;
                                        }
                                    }
                                    FirmwareSelected = true;
                                    Console.WriteLine(FileExtension.Replace(".", "") + " - " + FirmwarePath);
                                }
                                else
                                {
                                    WriteErrorMessage("Invalid firmware file - " + FirmwarePath);
                                    ArgumentsOK = false;
                                }
                            }
                            else
                            {
                                WriteErrorMessage("Invalid firmware file - " + FirmwarePath);
                                ArgumentsOK = false;
                            }
                        }
                        else
                        {
                            ArgumentsOK = false;
                        }
                        break;
                    case "/d":
                        Console.Write("/d - Descriptors File = ");
                        i++;
                        if (CheckNextArgument(i, args.Length))
                        {
                            DescriptorsFilePath = args[i];
                            FileInfo DescriptorsFI = new FileInfo(DescriptorsFilePath);
                            // The extension test is exact and case-sensitive, so a file named
                            // config.DESC is rejected.
                            if (File.Exists(DescriptorsFilePath) && DescriptorsFI.Extension == ".desc")
                            {
                                Console.WriteLine(DescriptorsFilePath);
                                LoadDescriptors = true;
                            }
                            else
                            {
                                WriteErrorMessage("Invalid descriptors file - " + DescriptorsFilePath);
                                ArgumentsOK = false;
                            }
                        }
                        else
                        {
                            ArgumentsOK = false;
                        }
                        break;

                    case "/ssn":
                        Console.Write("/ssn - Specific Serial Number = ");
                        i++;
                        if (CheckNextArgument(i, args.Length))
                        {
                            // Values longer than 64 characters are refused here; the hex-only
                            // check comes later in Main, after all arguments are read.
                            if (args[i].Length > 64)
                            {
                                WriteErrorMessage("Serial number value is too long");
                                ArgumentsOK = false;
                                break;
                            }

                            CustomSerialNumber = args[i];
                            Console.WriteLine(CustomSerialNumber);
                            UseSpecificSerialNumber = true;
                        }
                        else
                        {
                            ArgumentsOK = false;
                        }
                        break;

                    case "/asn":
                        AutomaticSerialNumber = true;
                        Console.WriteLine("/asn - Auto-gen Serial Number = " + AutomaticSerialNumber.ToString());
                        break;
                    case "/iid":
                        USeDieIDinSerNum = false;
                        Console.WriteLine("/iid - Ignore DieID = " + (!USeDieIDinSerNum).ToString());
                        break;
                    case "/l":
                        LoopExecution = true;
                        Console.WriteLine("/l - Loop execution = " + LoopExecution.ToString());
                        break;
                    case "/p":
                        // /p scans and prints in the middle of parsing and does not end the run,
                        // so a following /f still programs.
                        PopulateDevicesList();
                        PrintDevicesList();
                        break;
                    case "/?":
                        // Help is printed and parsing continues with the next argument.
                        PrintUsage();
                        break;
                    case "/9260":
                        TUSB9260_Environment = true;
                        break;
                    default:
                        // An unrecognised switch ends Main at once with exit code 1, skipping the
                        // remaining arguments.
                        WriteErrorMessage("Unknown Parameter - " + CurrentArgument);
                        return RetVal;
                }
            }

            Console.WriteLine("");

            // Built again now that the registry and the arguments have set the flags its
            // constructor reads; the field initializer ran before Main.
            BaseDesc = new BaseDescriptors();

            //Let's take an action
            if (ArgumentsOK)
            {
                // These conflict checks run whether or not /f was given.
                if (SpecificPath || SpecificDevice)
                {
                    if (LoopExecution)
                    {
                        WriteErrorMessage("You cannot loop the utility execution and specify a device instance/path too");
                        Console.WriteLine("");
                        return RetVal;
                    }
                }

                if (AutomaticSerialNumber && UseSpecificSerialNumber)
                {
                    WriteErrorMessage("You cannot specify a serial number and use the automatic serial number generation feature at the same time.");
                    Console.WriteLine("");
                    return RetVal;
                }

                if (UseSpecificSerialNumber)
                {
                    // ValidateHexChars accepts only 0-9, a-f and A-F, so "12AB" passes and "12AG"
                    // fails.
                    if (!ValidateHexChars(CustomSerialNumber))
                    {
                        WriteErrorMessage("Invalid serial number format. Serial number can only have hexadecimal characters.");
                        Console.WriteLine("");
                        return RetVal;
                    }
                }

                // Without an accepted firmware file nothing below runs and RetVal stays 1.
                if (FirmwareSelected)
                {
                    //If a descriptors file was selected, load it
                    if (LoadDescriptors)
                    {
                        // Loaded into the BaseDesc rebuilt above, so the file's values are not
                        // lost to that rebuild.
                        if (!GetDescriptorsFromFile(DescriptorsFilePath))
                        {
                            WriteErrorMessage("Unable to load your descriptors configuration from the selected file.");
                            return RetVal;
                        }
                    }

                    //Was the user using a custom serial number ?
                    if (UseSpecificSerialNumber)
                    {
                        // Assigned after the file is loaded, so a /ssn value wins over a Serial
                        // line in the descriptors file.
                        BaseDesc.Serial_String = CustomSerialNumber;
                    }

                    bool DevicesProgrammingOk = true;
                    
//PROGRAM LOOP ---> IF LOOP IS SELECTED, FORCES TO RESCAN AND PROGRAMM
                    PopulateDevicesList();
                    // Each pass waits one second, picks one boot loader from the latest scan,
                    // programs it, and rescans before the while test.
                    do
                    {
                        Thread.Sleep(1000);

                        if (BootLoaderDevices != null)
                        {
                            if (BootLoaderDevices.Count > 0)
                            {
                                // Without /s or /sp the first device of the scan is taken, so
                                // repeated passes work through whichever device is listed first
                                // each time.
                                int DeviceIndex = 0;

                                if (SpecificDevice)
                                {
                                    // The index must fall inside the current scan: with two boot
                                    // loaders, /s 1 selects the second and /s 2 ends with an
                                    // error.
                                    if (SpecificDeviceIndex >= 0 && BootLoaderDevices.Count > SpecificDeviceIndex)
                                    {
                                        DeviceIndex = SpecificDeviceIndex;
                                    }
                                    else
                                    {
                                        Console.WriteLine("");
                                        WriteErrorMessage("The specified Boot Loader instance was not found.");
                                        return RetVal;
                                    }
                                }

                                if (SpecificPath)
                                {
                                    // When both /s and /sp are given, the index is validated first
                                    // and a matching path then overrides it; if several devices
                                    // share the path, the last match wins because the loop does
                                    // not stop early.
                                    bool PathFound = false;
                                    for (int i = 0; i < BootLoaderDevices.Count; i++)
                                    {
                                        if (BootLoaderDevices[i].FriendlyPath == SelectedDevicePath)
                                        {
                                            PathFound = true;
                                            DeviceIndex = i;
                                        }
                                    }

                                    if (!PathFound)
                                    {
                                        Console.WriteLine("");
                                        WriteErrorMessage("The specified Boot Loader path was not found.");
                                        return RetVal;
                                    }
                                }

                                Hid_9260device BLDev = BootLoaderDevices[DeviceIndex];

                                if (AutomaticSerialNumber)
                                {
                                    // A fresh serial is generated for every device programmed,
                                    // replacing the value from the file, the default or /ssn.
                                    BaseDesc.Serial_String = GenSerial();
                                    Console.WriteLine("Auto-gen serial number: " + BaseDesc.Serial_String);
                                    Console.WriteLine("");
                                }

                                // One failure makes the final exit code 1 even if later devices
                                // succeed in loop mode.
                                if (!ProgramFromBootLoader(BLDev))
                                {
                                    DevicesProgrammingOk = false;
                                }

                                // With a chosen device exactly one attempt is made, and Main
                                // returns right after it.
                                if (SpecificDevice || SpecificPath)
                                {
                                    if (DevicesProgrammingOk)
                                    {
                                        RetVal = 0;
                                    }
                                    return RetVal;
                                }

                            }
                            // else means there's no boot loader devices detected
                            else
                            {
                                // In loop mode an empty scan is not an error; the loop keeps
                                // polling each second until a device appears.
                                if (!LoopExecution)
                                {
                                    Console.WriteLine("");
                                    WriteErrorMessage("No Boot Loader instances were found.");
                                    RetVal = 1;
                                    return RetVal;
                                }
                            }
                        }
                        else
                        {
                            if (!LoopExecution)
                            {
                                Console.WriteLine("");
                                WriteErrorMessage("No Boot Loader instances were found.");
                                RetVal = 1;
                                return RetVal;
                            }
                        }

                        // Rescan so the while test below and the next pass use a fresh list.
                        PopulateDevicesList();
                    }
                    //No boot loaders present and not in loop mode (aka. free-run mode, non-stop programation mode)
                    // A failed device stays a boot loader, so outside loop mode it ends the run
                    // rather than being picked again.
                    while ((BootLoaderDevices.Count > 0 && DevicesProgrammingOk) || LoopExecution);   //In loop mode this runs until the user gives the Ctrl+C escape command

                    // Reached only when the loop ends outside loop mode, which needs either an
                    // empty rescan or a failed device.
                    if (DevicesProgrammingOk)
                    {
                        RetVal = 0;
                    }
                }
            }

            return RetVal;
        }

        /// <summary>
        /// Called after the caller has moved the index to the value's position; an index at or past
        /// the end means the switch came last, e.g. args {"/f"} gives index 1 with length 1 and
        /// prints Missing Argument.
        /// </summary>
        private static bool CheckNextArgument(int CurrentArgumentIndex, int TotalArguments)
        {
            bool OK = true;
            if (CurrentArgumentIndex >= TotalArguments)
            {
                WriteErrorMessage("Missing Argument");
                OK = false;
            }
            return OK;
        }

        private static void PrintUsage()
        {
            // The /sp and /9260 switches that Main accepts are not listed in this help text.
            Console.WriteLine("CalteZa TUSB926x Flash Burner syntax :");
            Console.WriteLine("");
            Console.WriteLine("   TUSB926x_CL_Burner.exe [/s <Instance Number>][/f <Firmware File>]");
            Console.WriteLine("                             [/d <Descriptors File>] [/ssn <Serial Number>]");
            Console.WriteLine("                             [/asn] [/iid] [/l] [/p] [/?]");
            Console.WriteLine("");
            Console.WriteLine("     /s <Instance>    - Select an specific TUSB926x Boot Loader device instance");
            Console.WriteLine("                        to program. If this flag is not used, all the Boot ");
            Console.WriteLine("                        Loader instances in your system will be programmed.");
            Console.WriteLine("     /f <Firmware>    - Use a firmware binary (*.bin or *.hex) file to program");
            Console.WriteLine("                        the device's flash.");
            Console.WriteLine("     /d <Descriptors> - Use a descriptors (*.desc) file to load descriptors ");
            Console.WriteLine("                        configuration. If this flag is not used, default");
            Console.WriteLine("                        descriptors configuration will be used.");
            Console.WriteLine("     /ssn <Serial>    - Specify a serial number for the device. Serial number");
            Console.WriteLine("                        can't be larger than 64 characters");
            Console.WriteLine("     /asn             - A unique serial number will be automatically generated");
            Console.WriteLine("                        for each programmed device.");
            Console.WriteLine("     /iid             - The firmware will use the exact same serial number");
            Console.WriteLine("                        defined by the user (/ssn) or the tool (/asn) without");
            Console.WriteLine("                        overwriting the device's DieID as part of it.");
            Console.WriteLine("     /l               - The application will be executed on an infinite loop");
            Console.WriteLine("                        mode (until the Ctrl+C escape command is provided) so");
            Console.WriteLine("                        multiple devices can be programmed upon connection");
            Console.WriteLine("     /p               - Print a list of the available TUSB926x Boot Loader ");
            Console.WriteLine("                        instances in your system.");
            Console.WriteLine("     /?               - Show this help screen.");
            Console.WriteLine("");
            Console.WriteLine(" Examples:");
            Console.WriteLine("");
            Console.WriteLine(" - Programming all the TUSB926x devices in your system :");
            Console.WriteLine("");
            Console.WriteLine("   TUSB926x_CL_Burner.exe /f \"C:\\Firmware.bin\"");
            Console.WriteLine("");
            Console.WriteLine(" - Programming an specific TUSB926x device, with custom descriptors config:");
            Console.WriteLine("");
            Console.WriteLine("   TUSB926x_CL_Burner.exe /s 0 /f \"C:\\Firmware.bin\" /d \"C:\\DescConfig.desc\"");
            Console.WriteLine("");
            Console.WriteLine(" - Programming any TUSB926x device with an automatically generated serial");
            Console.WriteLine("        number while the application is executed in loop mode: (RECOMMENDED)");
            Console.WriteLine("");
            Console.WriteLine("   TUSB926x_CL_Burner.exe /f \"C:\\Firmware.hex\" /l /asn");
            Console.WriteLine("");
        }

        private static void PrintAssemblyInfo()
        {
            Console.WriteLine("");

            System.Reflection.Assembly ExecutingAssembly = System.Reflection.Assembly.GetCallingAssembly();

            System.Reflection.AssemblyTitleAttribute ExecutingAssemblyTitleAttribute =
                (System.Reflection.AssemblyTitleAttribute)Attribute.GetCustomAttribute(ExecutingAssembly,
                    typeof(System.Reflection.AssemblyTitleAttribute));
            string Title = ExecutingAssemblyTitleAttribute.Title;

            System.Reflection.AssemblyFileVersionAttribute ExecutingAssemblyFileVersionAttribute =
                (System.Reflection.AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(ExecutingAssembly,
                    typeof(System.Reflection.AssemblyFileVersionAttribute));
            string Version = ExecutingAssemblyFileVersionAttribute.Version;

            System.Reflection.AssemblyCopyrightAttribute ExecutingAssemblyCopyrightAttribute =
                (System.Reflection.AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(ExecutingAssembly,
                    typeof(System.Reflection.AssemblyCopyrightAttribute));
            string Copyright = ExecutingAssemblyCopyrightAttribute.Copyright;

            Console.WriteLine(Title + " version " + Version);
            Console.WriteLine(Copyright);
            Console.WriteLine("");
        }

        /// <summary>
        /// Prints BootLoaderDevices as last filled, without rescanning; instance numbers are list
        /// positions, the same ones /s indexes.
        /// </summary>
        private static void PrintDevicesList()
        {
            int Counter = 0;
            if (BootLoaderDevices != null)
            {
                if (BootLoaderDevices.Count > 0)
                {
                    foreach (Hid_9260device Device in BootLoaderDevices)
                    {
                        Console.WriteLine("Boot Loader Instance " + Counter);
                        Console.WriteLine("========================");
                        Console.WriteLine("Path: " + Device.FriendlyPath);
                        Console.Write("Flash Burner driver: ");
                        // A device counts as having the driver whenever its FlashBurnerDriverPath
                        // is not the empty string.
                        if (Device.FlashBurnerDriverPath != "")
                        {
                            Console.WriteLine("Yes");
                        }
                        else
                        {
                            Console.WriteLine("No");
                        }
                        Console.WriteLine("Flash Present: " + Device.IsFlashPresent.ToString());
                        Console.WriteLine("");
                        Counter++;
                    }
                }
                else
                {
                    WriteErrorMessage("No Boot Loader devices have been detected.");
                    return;
                }
            }
            else
            {
                WriteErrorMessage("No Boot Loader devices have been detected.");
            }
        }

        /// <summary>
        /// Rescans through Hid_9260collection at the Grandparent level and keeps only devices whose
        /// IsBootLoader is true. The old list is cleared first and a new one is made only when the
        /// collection reports devices, so with none found BootLoaderDevices stays the same, now
        /// empty, list rather than null.
        /// </summary>
        public static void PopulateDevicesList()
        {
            if (BootLoaderDevices != null)
                BootLoaderDevices.Clear();

            HidCollection = new Hid_9260collection(DeviceAccess.ParentLevel.Grandparent);

            if (HidCollection != null)
            {
                if (HidCollection.TUSB9260devices.Count > 0)
                {
                    BootLoaderDevices = new List<Hid_9260device>();

                    foreach (Hid_9260device Device in HidCollection.TUSB9260devices)
                    {
                        if (Device.IsBootLoader)
                        {
                            BootLoaderDevices.Add(Device);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a .desc file in two passes, option flags first and descriptor values second, so a
        /// flag line placed after the values still takes effect before them. Returns false when the
        /// file is missing or a Serial value has a non-hex character; values assigned earlier in
        /// the second pass stay set in that case.
        /// </summary>
        private static bool GetDescriptorsFromFile(string FilePath)
        {
            bool OK = true;

            if (File.Exists(FilePath))
            {
                string[] Lines = File.ReadAllLines(FilePath);

                // Get the configuration options first
                foreach (string Line in Lines)
                {
                    if (Line.StartsWith("UAS_Enable"))
                    {
                        // Contains("True") is case-sensitive: "UAS_Enable = True" sets true, while
                        // "true" or any other text sets false.
                        UAS_Enable = Line.Contains("True");
                    }
                    if (Line.StartsWith("HID_Enable"))
                    {
                        HID_Enable = Line.Contains("True");
                    }

                    if (Line.StartsWith("DeviceIsSelfPowered"))
                    {
                        DeviceIsSelfPowered = Line.Contains("True");
                    }
                    if (Line.StartsWith("RemoteWakeUpCapable"))
                    {
                        RemoteWakeUpCapable = Line.Contains("True");
                    }
                }

                // Runs between the passes, after the first pass has set the flags and before any
                // descriptor value is assigned.
                BaseDesc.SetDescriptorConfigurationOptions();

                // Get base device descriptors from file
                foreach (string Line in Lines)
                {

                    if (Line.StartsWith("VendorID"))
                    {
                        // Values start two characters after the first '=', which fits lines
                        // written as "Key = value": in "VendorID = ABCD" the '=' is at index 9 and
                        // the value read is "ABCD".
                        BaseDesc.idVendor = Line.Substring(Line.IndexOf("=") + 2);
                    }
                    if (Line.StartsWith("ProductID"))
                    {
                        BaseDesc.idProduct = Line.Substring(Line.IndexOf("=") + 2);
                    }
                    if (Line.StartsWith("Manufacturer"))
                    {
                        BaseDesc.Manufacturer_String = Line.Substring(Line.IndexOf("=") + 2);
                    }
                    // ProductID lines also start with "Product", so they are excluded here to keep
                    // them from overwriting Product_String.
                    if (Line.StartsWith("Product") && !Line.StartsWith("ProductID"))
                    {
                        BaseDesc.Product_String = Line.Substring(Line.IndexOf("=") + 2);
                    }
                    // Any line starting with "Serial" matches; its value must pass
                    // ValidateHexChars or the whole load fails.
                    if (Line.StartsWith("Serial"))
                    {
                        string Aux = Line.Substring(Line.IndexOf("=") + 2);
                        if (!ValidateHexChars(Aux))
                        {
                            WriteErrorMessage("Invalid serial number format. Serial number can only have hexadecimal characters.");
                            Console.WriteLine("");
                            return false;
                        }
                        else
                        {
                            BaseDesc.Serial_String = Aux;
                        }
                    }
                    if (Line.StartsWith("wU2DevExitLat"))
                    {
                        BaseDesc.wU2DevExitLat = Line.Substring(Line.IndexOf("=") + 2);
                    }
                    if (Line.StartsWith("bMaxPower"))
                    {
                        BaseDesc.bMaxPower = Line.Substring(Line.IndexOf("=") + 2);
                    }
                }
                
            }
            else
            {
                WriteErrorMessage("The selected descriptors file does not exist.");
                Console.WriteLine("");
                OK = false;
            }

            return OK;
        }

        /// <summary>
        /// Builds the download image: firmware key, size field, a 540-byte zero-padded descriptor
        /// block, its checksum, a 0x02 byte, the firmware length as 4 bytes, the firmware bytes and
        /// their checksum. For N firmware bytes the result is 554 + N bytes, e.g. 1554 for 1000. On
        /// a hex read error it returns without assigning, leaving the caller's buffer null.
        /// </summary>
        private static void GetDescriptorsBuffer(ref byte[] DescriptorsBuffer)
        {
            // initialize buffer length
            byte[] SizeOfDescriptors = { 0x1C, 0x02, 0x00, 0x00 };
            byte[] btFileSize = { 0x00, 0x00, 0x00, 0x00 };
            byte[] btFirmwareKey = { 0x60, 0x92, 0x01 };
            byte[] ImageSetIndex = { 0x02 };

            // Get the descriptors
            List<byte> ListOfDescriptors = BaseDesc.GetDescriptors();
            ListOfDescriptors.AddRange(BOTdesc.GetDescriptors());

            // Base and BOT descriptors always lead; UAS and then HID are appended only when their
            // flags are set.
            if (UAS_Enable)
            {
                ListOfDescriptors.AddRange(UASdesc.GetDescriptors());
            }
            if (HID_Enable)
            {
                ListOfDescriptors.AddRange(HIDdesc.GetDescriptors());
            }

            // A zero byte ends the descriptor list before the padding.
            ListOfDescriptors.Add(0x00);
            byte[] Desc_buffer = ListOfDescriptors.ToArray();

            // The descriptors plus that zero byte must fit in 540 bytes; a longer list makes
            // Array.Copy throw.
            byte[] Final_Buffer = new byte[540];
            Array.Copy(Desc_buffer, 0, Final_Buffer, 0, Desc_buffer.Length);
            for (int i = Desc_buffer.Length; i < 540; i++)
                Final_Buffer[i] = 0;

            // Summed over all 540 bytes; the zero padding leaves the sum unchanged.
            byte btDescriptorChecksum = Checksum(Final_Buffer);

            // Create the file stream from the firmware file selected
            FileStream FirmwareFile = File.Open(FirmwarePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] FileInBytes;
            FileInfo FI = new FileInfo(FirmwarePath);
            string FileExtension = FI.Extension.ToUpper();
            // The extension is read again from FirmwarePath; anything other than .BIN is treated
            // as hex, which holds because /f accepts only those two.
            if (FileExtension == ".BIN")
            {
                long FileSize = FI.Length;
                FileInBytes = new byte[FileSize];
                using (BinaryReader Reader = new BinaryReader(FirmwareFile))
                {
                    // Fills the array sized from FileInfo.Length with every byte of the stream;
                    // disposing the reader also disposes FirmwareFile.
                    for (int i = 0, FileByteCount = (int)Reader.BaseStream.Length; i < FileByteCount; ++i)
                    {
                        FileInBytes[i] = Reader.ReadByte();
                    }

                    Reader.Close();
                }
                FirmwareFile.Close();
            }
            else //Assuming the file extension is .HEX
            {
                FirmwareFile.Close();

                List<byte> BinArray = new List<byte>();
                string ErrorMessage = string.Empty;

                // Uses the HexFile parsed during /f, not the stream that was just opened and
                // closed.
                if (!HexFile.GetBinData(ref BinArray, ref ErrorMessage))
                {
                    WriteErrorMessage("Error reading the hex file." + ErrorMessage);
                    return;
                }
                FileInBytes = BinArray.ToArray();
            }

            // Get length of file:
            btFileSize = BitConverter.GetBytes(FileInBytes.Length);
            // BitConverter gives the 4-byte length in the machine's byte order; the file checksum
            // is the byte sum of the firmware bytes alone.
            byte btFileChecksum = Checksum(FileInBytes);

            // Initialize buffer to hold all information to be sent over.
            DescriptorsBuffer = new byte[SizeOfDescriptors.Length + btFirmwareKey.Length + Final_Buffer.Length + btFileSize.Length + FileInBytes.Length + 1 + ImageSetIndex.Length + 1];


            // ADD Matching Key
            int buff_index = 0;
            // Offsets in the result: key at 0, size field at 3, descriptor block at 7, its
            // checksum at 547, 0x02 at 548, length at 549, firmware from 553, and its checksum
            // right after the firmware.
            Array.Copy(btFirmwareKey, 0, DescriptorsBuffer, buff_index, btFirmwareKey.Length);
            buff_index = buff_index + btFirmwareKey.Length;


            // Get the total size of the buffer
            Array.Copy(SizeOfDescriptors, 0, DescriptorsBuffer, buff_index, SizeOfDescriptors.Length);
            buff_index = buff_index + SizeOfDescriptors.Length;

            // Next Copy the descriptors
            Array.Copy(Final_Buffer, 0, DescriptorsBuffer, buff_index, Final_Buffer.Length);
            buff_index = buff_index + Final_Buffer.Length;

            // Add check sum
            DescriptorsBuffer[buff_index++] = btDescriptorChecksum;

            // ImageSetIndex's length reserves this byte in the size computed above, and the value
            // is written here directly.
            DescriptorsBuffer[buff_index++] = 0x02;

            // Next copy the file size
            Array.Copy(btFileSize, 0, DescriptorsBuffer, buff_index, btFileSize.Length);
            buff_index = buff_index + btFileSize.Length;

            // Next copy the file
            Array.Copy(FileInBytes, 0, DescriptorsBuffer, buff_index, FileInBytes.Length);
            buff_index = buff_index + FileInBytes.Length;

            // Next copy file checksum to buffer
            DescriptorsBuffer[buff_index++] = btFileChecksum;
        }
        
       

        /// <summary>
        /// Adds the bytes into a byte, so the sum wraps modulo 256: {0xF0, 0x20} gives 0x10, and an
        /// empty array gives 0.
        /// </summary>
        private static byte Checksum(byte[] Data)
        {
            byte sum = 0;
            foreach (byte b in Data)
            {
                sum += b;
            }

            return sum;
        }

        // Programs the devices flash
        private static bool ProgramFromBootLoader(Hid_9260device BLDev)
        {
            // An empty driver path means the driver is installed first. A batch exit code above 0
            // counts as installed, and 2 also prints a reboot notice; 0, which
            // RunInstallationBatch also returns when its files are missing, counts as failure.
            if (BLDev.FlashBurnerDriverPath == "")
            {
                Console.WriteLine("The FlashBurner driver is not installed on the selected BootLoader device.");
                int ExitCode = 0;

                try
                {
                    Console.WriteLine("Installing the FlashBurner driver...");
                    Console.WriteLine("This might take several minutes, please be patient...");

                    ExitCode = RunInstallationBatch("WDFAPLDR.inf", false, false, "", false);

                    if (ExitCode > 0)
                    {
                        if (ExitCode == 2)
                        {
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine("A system reboot might be necessary to complete the FlashBurner driver installation process.");
                            Console.ResetColor();
                        }

                        //Finding again the BL Device under a Flash Burner driver context (path will be different)
                        PopulateDevicesList();
                        // Devices are matched by Path, not FriendlyPath; if none matches, BLDev
                        // keeps its empty driver path and the path check further down reports the
                        // error. This rescan also replaces the shared BootLoaderDevices list.
                        foreach (Hid_9260device Device in BootLoaderDevices)
                        {
                            if (BLDev.Path == Device.Path)
                            {
                                BLDev = Device;
                                break;
                            }
                        }
                    }
                    else
                    {
                        WriteErrorMessage("FlashBurner driver installation failed.");
                        return false;
                    }

                }
                catch (Exception e)
                {
                    WriteErrorMessage("FlashBurner driver installation failed. " + e.Message);
                    return false;
                }
            }

            Console.WriteLine("Programming is in progress... (" + BLDev.FriendlyPath + ")");

            byte[] DBuf = null;
            // A null buffer afterwards means the hex data could not be read.
            GetDescriptorsBuffer(ref DBuf);
            if (DBuf != null)
            {
                IntPtr DBufPtr = IntPtr.Zero;
                // Freed once the download is done or has failed.
                DBufPtr = Marshal.AllocHGlobal(DBuf.Length);
                // The image is copied to unmanaged memory because DeviceIoControl takes a raw
                // pointer and a length.
                Marshal.Copy(DBuf, 0, DBufPtr, DBuf.Length);

                // RAMorNotFlash is never changed in this class, so false goes to both
                // PrepareForFWdownload and ResetDevice.
                if (BLDev.PrepareForFWdownload(RAMorNotFlash))
                {
                    if (BLDev.FlashBurnerDriverPath != "" && BLDev.FlashBurnerDriverPath != null)
                    {
                        SafeFileHandle hDevice = FilesAccess.CreateFile(BLDev.FlashBurnerDriverPath,
                                        0xC0000000,     //GENERIC_READ | GENERIC_WRITE
                                        3,              //FILE_SHARE_READ | FILE_SHARE_WRITE
                                        IntPtr.Zero,
                                        FilesAccess.OPEN_EXISTING,
                                        FilesAccess.FILE_ATTRIBUTE_NORMAL,
                                        IntPtr.Zero);

                        if (!hDevice.IsInvalid)
                        {
                            //---> Send the firmware
                            int iBytesReturned;
                            // Only the input buffer is passed; no output is expected, and the
                            // bytes-returned count is not used.
                            if (FilesAccess.DeviceIoControl(hDevice,
                                                   (int)HidAccess.HID_Transfers.USB_HID_SETUP_DOWNLOAD_DATA,
                                                   DBufPtr, DBuf.Length,
                                                   IntPtr.Zero, 0, out iBytesReturned, IntPtr.Zero))
                            {
                                hDevice.Close();
                                // This branch frees the memory itself and returns, so it never
                                // reaches the FreeHGlobal at the end.
                                Marshal.FreeHGlobal(DBufPtr);
                                //Reset the device
                                BLDev.ResetDevice(RAMorNotFlash);

                                Console.ForegroundColor = ConsoleColor.Green;
                                Console.WriteLine("Programming Succeeded - (" + BLDev.FriendlyPath + ")\n\n Note: Please unplug and plug your device back in, so it can be properly enumerated.\n");
                                Console.ResetColor();
                                return true;
                            }
                            else
                            {
                                hDevice.Close();
                                WriteErrorMessage("Programming Failed - " + BLDev.FriendlyPath);
                            }
                        }
                        else
                        {
                            WriteErrorMessage("The handle to the FlashBurner driver is not valid.");
                        }
                    }
                    else
                    {
                        WriteErrorMessage("Unable to get the path to the FlashBurner driver. Please rescan your list of devices and try again.");
                    }
                }
                else
                {
                    WriteErrorMessage("USB_HID_SETUP_DOWNLOAD_DATA command failed.\n");
                }
                // Every failure path after the allocation reaches this call.
                Marshal.FreeHGlobal(DBufPtr);
            }
            else
            {
                WriteErrorMessage("Unable to build the device descriptors");
            }
            return false;
        }

        /// <summary>
        /// Checks the names against the current working directory, stopping at and naming the first
        /// missing file.
        /// </summary>
        private static bool CheckDriverInstallationFiles()
        {
            string[] RequiredFiles = { "WDFAPLDR.sys", "wdfapldr.inf", "WdfCoInstaller01009.dll", "Install.bat", "Driver_Inst.exe", "difxapi.dll" };
            
            foreach (string RequiredFile in RequiredFiles)
            {
                if (!File.Exists(RequiredFile))
                {
                    Console.WriteLine("");
                    WriteErrorMessage("Driver installation files are missing. Check that the " + RequiredFile +
                        " file is located on this same directory.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs Install.bat, waits for it and returns its exit code; when a required file is
        /// missing nothing runs and 0 is returned. For the call in ProgramFromBootLoader the
        /// arguments become /i "WDFAPLDR.inf" with a trailing space; /u replaces /i for uninstall,
        /// and /k plus KeyPath is added when RemoveKeys is true.
        /// </summary>
        private static int RunInstallationBatch(string InfFilePath, bool Uninstall, bool RemoveKeys, string KeyPath, bool ShowWindow)
        {
            int ExitCode = 0;
            if (CheckDriverInstallationFiles())
            {
                string BATFile = "Install.bat";

                ProcessStartInfo ProcessConfig = new ProcessStartInfo();
                ProcessConfig.FileName = BATFile;
                if (ShowWindow)
                {
                    ProcessConfig.WindowStyle = ProcessWindowStyle.Normal;
                }
                else
                {
                    ProcessConfig.WindowStyle = ProcessWindowStyle.Hidden;
                }

                string BatchParameters = "";
                if (Uninstall)
                {
                    BatchParameters = BatchParameters + "/u \"" + InfFilePath + "\" ";
                }
                else
                {
                    BatchParameters = BatchParameters + "/i \"" + InfFilePath + "\" ";
                }

                if (RemoveKeys)
                {
                    BatchParameters = BatchParameters + "/k " + KeyPath;
                }

                ProcessConfig.Arguments = BatchParameters;

                using (Process BatchExecution = Process.Start(ProcessConfig))
                {
                    // Blocks until the batch exits, so ExitCode is final when it is read.
                    BatchExecution.WaitForExit();
                    ExitCode = BatchExecution.ExitCode;
                }
            }
            return ExitCode;
        }

        /// <summary>
        /// Joins three parts: the first 4 of 10 random bytes as upper-case hex without padding, the
        /// local time as fixed-width digits, and the volume serial number of the system drive read
        /// through WMI. A random value of 0x1A2B contributes "1A2B", not "00001A2B".
        /// </summary>
        public static string GenSerial()
        {
            ManagementObject disk = null;
            string serial = "";
            Random rnd = new Random();
            byte[] buf = new byte[10];
            rnd.NextBytes(buf);

            UInt32 randomVal = BitConverter.ToUInt32(buf, 0);         //4-byte random value.
            string strRandomVal = randomVal.ToString("X");
            serial = strRandomVal;
            // The formats d4, d2 (five times) and d3 give 4 + 10 + 3 = 17 digits.
            serial = serial + DateTime.Now.Year.ToString("d4") + DateTime.Now.Month.ToString("d2") + DateTime.Now.Day.ToString("d2") + DateTime.Now.Hour.ToString("d2") + DateTime.Now.Minute.ToString("d2") + DateTime.Now.Second.ToString("d2") + DateTime.Now.Millisecond.ToString("d3");

            // A %SystemDrive% value such as C: is cut to its letter and rebuilt as the device ID
            // C: for the win32_logicaldisk query.
            disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + System.Environment.ExpandEnvironmentVariables("%SystemDrive%").Substring(0, 1) + ":\"");
            //4-byte disk volume serial number
            string VolumeSerial = disk.GetPropertyValue("VolumeSerialNumber").ToString();
            disk.Dispose();
            serial += VolumeSerial;

            return serial;
        }

        public static void WriteErrorMessage(string Message)
        {
            // Prints in red, then restores the console colours so later output is unaffected.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(Message);
            Console.ResetColor();
        }

        public static void Wait(int milliseconds)
        {
            ContinueAfterSleeping = false;
            WaitTimer.Interval = milliseconds;
            WaitTimer.Elapsed += new System.Timers.ElapsedEventHandler(WaitTimer_Elapsed);
            WaitTimer.Enabled = true;
            WaitTimer.Start();
            do { } while (ContinueAfterSleeping == false);
        }

        //Will be invoked when the timer expires
        private static void WaitTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            ContinueAfterSleeping = true;
            WaitTimer.Stop();
            WaitTimer.Enabled = false;
        }

        /// <summary>
        /// Returns true when every character is 0-9, a-f or A-F: "0f9C" gives true, "0x9C" false
        /// because of 'x'. With no characters the loop never runs, so an empty string returns true.
        /// </summary>
        public static bool ValidateHexChars(string InputString)
        {
            bool Validated = true;
            foreach (char c in InputString.ToCharArray())
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                {
                    Validated = false;
                }
            }
            return Validated;
        }
    }
}
