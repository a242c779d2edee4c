/*
 * Entry point that loads log settings, then lets the CommandLine library pick one verb options
 * class from the arguments and calls the handler registered for that class.
 */
using CommandLine;
using torderio.Options;

namespace torderio
{
    class Program
    {
        /// <summary>
        /// Handlers return an int, but Main is void, so their values are dropped and a normal run
        /// ends with exit code 0.
        /// </summary>
        static void Main(string[] args)
        {
            // Logging as set in log4net.config beside the program.
            log4net.Config.XmlConfigurator.Configure(log4net.LogManager.GetRepository(System.Reflection.Assembly.GetEntryAssembly()),
                new System.IO.FileInfo(System.IO.Path.Combine(System.AppContext.BaseDirectory, "log4net.config")));
            // Every options type in this list has a matching WithParsed call below, and a new verb
            // needs both, since a type that is parsed but has no WithParsed runs nothing. Only the
            // handler whose type matches the parsed verb fires. On unknown verbs or bad options
            // Parser.Default writes help and error text instead. The RAMINFOTEST handler ignores
            // its options.
            Parser.Default.ParseArguments(args,
                        typeof(Options3450A2CPU),
                        typeof(Options3450A2RAM),
                        typeof(Options3450A2CPUTEST),
                        typeof(Options3450A2RAMTEST),
                        typeof(OptionsNETAPPTEST),
                        typeof(OptionsMLNXSYSDUMP),
                        typeof(OptionsMCINFOTEST),
                        typeof(Options2244RKSNMTPTEST),
                        typeof(Options4360FKXMLTEST),
                        typeof(OptionsRAMINFOTEST),
                        typeof(OptionsRAMINFO),
                        typeof(Options3450A2RAIDTEST),
                        typeof(Options3450A2RAID),
                        typeof(Options3450A2RAIDPD),
                        typeof(Options3450A2DISKSTEST),
                        typeof(Options3450A2DISKS),
                        typeof(OptionsINFO),
                        typeof(OptionsDPC621AVCPU),
                        typeof(OptionsDPC621AVHDD),
                        typeof(OptionsDPC621AVRAM),
                        typeof(OptionsDPC621AVCPUTEST),
                        typeof(OptionsDPC621AVHDDTEST),
                        typeof(OptionsDPC621AVRAMTEST))
                        .WithParsed<Options3450A2CPU>(opts => Cpu3450a2.Cpu3450a2.Run3450A2CPU(opts))
                        .WithParsed<Options3450A2RAM>(opts => Ram3450a2.Run3450A2RAM(opts))
                        .WithParsed<Options3450A2CPUTEST>(opts => Cpu3450a2.Cpu3450a2.Run3450A2CPUTest(opts))
                        .WithParsed<Options3450A2RAMTEST>(opts => Ram3450a2.Run3450A2RAMTest(opts))
                        .WithParsed<OptionsMCINFOTEST>(opts => McInfo.RunMCINFOTEST(opts))
                        .WithParsed<Options2244RKSNMTPTEST>(opts => SnmpTest.RunTest(opts))
                        .WithParsed<Options4360FKXMLTEST>(opts => XmlTest.RunTest(opts))
                        .WithParsed<OptionsRAMINFOTEST>(opts => RamInfo.RunTest())
                        .WithParsed<OptionsRAMINFO>(opts => RamInfo.RunInfo(opts))
                        .WithParsed<OptionsNETAPPTEST>(opts => NetappTest.Run(opts))
                        .WithParsed<OptionsMLNXSYSDUMP>(opts => MlnxSysDump.Run(opts))
                        .WithParsed<Options3450A2RAIDTEST>(opts => Raid3450a2.Raid3450a2.RunTest(opts))
                        .WithParsed<Options3450A2RAID>(opts => Raid3450a2.Raid3450a2.RunRaidControllers(opts))
                        .WithParsed<Options3450A2RAIDPD>(opts => Raid3450a2.Raid3450a2.RunPhysicalDisks(opts))
                        .WithParsed<Options3450A2DISKSTEST>(opts => Disk3450a2.Disk3450a2.RunTests(opts))
                        .WithParsed<Options3450A2DISKS>(opts => Disk3450a2.Disk3450a2.RunPhysicalDisks(opts))
                        .WithParsed<OptionsINFO>(opts => Info.Info.Run(opts))
                        .WithParsed<OptionsDPC621AVCPU>(opts => CpuDPC621AV.CpuDPC621AV.Run(opts))
                        .WithParsed<OptionsDPC621AVHDD>(opts => HddDPC621AV.HddDPC621AV.Run(opts))
                        .WithParsed<OptionsDPC621AVRAM>(opts => RamDPC621AV.RamDPC621AV.Run(opts))
                        .WithParsed<OptionsDPC621AVCPUTEST>(opts => CpuDPC621AV.CpuDPC621AV.RunTest(opts))
                        .WithParsed<OptionsDPC621AVHDDTEST>(opts => HddDPC621AV.HddDPC621AV.RunTest(opts))
                        .WithParsed<OptionsDPC621AVRAMTEST>(opts => RamDPC621AV.RamDPC621AV.RunTest(opts))
                        ;

        }
    }
}
