using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Game's static constructor reads the company and product names: the user folders are
// <LocalApplicationData>\<Company>\Bots, and the company matches the licence registry key.
[assembly: AssemblyTitle("Peldenor.Bots")]
[assembly: AssemblyDescription("Bots: AI Battlefront game engine, AI API and controls")]
[assembly: AssemblyCompany("Peldenor Technical Systems")]
[assembly: AssemblyProduct("Bots")]
[assembly: AssemblyCopyright("Copyright © Peldenor Technical Systems")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: ComVisible(false)]

// The tests are signed with the same key (Peldenor.Bots.snk).
[assembly: InternalsVisibleTo("Peldenor.Bots.Tests, PublicKey=002400000480000094000000060200000024000052534131000400000100010057caf5fd5e86ae150b468f35e262c5ce210d41141e29e9896342efa72cc2180c3ef655e398dd7f0d647e839bb0e17def84b3821f6cafb8d19dd886e67279b5fb0defc175316015bc2861c686feff8c5b5e549c418b00123c115e41f9f0da422f034cec08714d441edb81cc7cecf57b0162441aa8cd20c6401d2144a7ebca5dd2")]
