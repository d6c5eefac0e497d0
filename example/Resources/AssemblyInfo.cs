using System.Reflection;

[assembly: AssemblyTitle("SQLUpdater - aktualizacja bazy danych")]
[assembly: AssemblyCompany("JalvaDex")]
[assembly: AssemblyProduct("SQLUpdater")]
[assembly: AssemblyVersion("1.0.0.0")]
