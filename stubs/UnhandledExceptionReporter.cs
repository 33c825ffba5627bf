// Stand-in for the maker's crash reporting service, which is not rebuilt: it writes any unhandled
// exception, with the product name, to standard error.
using System;

namespace Nonlinear.CustomerService.Reporting
{
    public class UnhandledExceptionReporter
    {
        private readonly string productName;

        public UnhandledExceptionReporter(string productName)
        {
            this.productName = productName;
        }

        public void Start()
        {
            AppDomain.CurrentDomain.UnhandledException +=
                (sender, e) => Console.Error.WriteLine("{0} stopped on an unhandled exception: {1}", productName, e.ExceptionObject);
        }
    }
}
