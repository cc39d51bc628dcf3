/*
 * Passes a new RaldaRixSektoru and the arguments to Baslat.Calistir, and returns its result as the
 * exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace RaldaRix;

public static class Giris {
    /// <summary>
    /// The main thread runs in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => Baslat.Calistir(new RaldaRixSektoru(), args);
}
