using System.Reflection;

[assembly: AssemblyVersion("59565.0.0.0")]
[assembly: AssemblyProduct("QUABELIX Cross-Platform Infrastructure - PmxSharp - (Debug)")]
[assembly: AssemblyTrademark("QUABELIX")]
