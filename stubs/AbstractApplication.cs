// Stand-in for the maker's AbDefault library: the WPF application base class with the shared log.
using System.Windows;
using AbLog.Commons.Interfaces;

namespace AbDefault
{
    public abstract class AbstractApplication : Application
    {
        public static IAbLog Log { get; set; }
    }
}
