// Starts a stand-in by hand: "receptor [folder]" puts the UM982 stand-in on a pty in that folder
// (the program's side is <folder>/gnss), "caster [port]" an NTRIP caster on localhost (2101).
using GnssSimulado;

using IDisposable simulado = args.FirstOrDefault() switch
{
    "receptor" => new ReceptorUm982(args.Length > 1 ? args[1] : Directory.CreateTempSubdirectory().FullName),
    "caster" => new CasterNtrip(args.Length > 1 ? int.Parse(args[1]) : 2101),
    _ => throw new ArgumentException("uso: receptor [pasta] | caster [porta]"),
};
Console.WriteLine(simulado is ReceptorUm982 receptor ? $"porta do programa: {receptor.PortaPrograma}" : $"caster em localhost:{((CasterNtrip)simulado).Porta}");
await Task.Delay(Timeout.Infinite);
