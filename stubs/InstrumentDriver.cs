// Stand-in for the PXI instrument driver and the reference module, a device that can't be had here.
// The instruments present are the setting VISA_RESOURCES (resource names or aliases, separated by ';').
// Each device action writes one line to standard output naming the resource and the value it was given.
using System;
using System.Collections.Generic;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.M9xxxSupport;

namespace Keysight.ModularInstruments.Common.IO
{
    public interface ISession : IDisposable
    {
    }

    public class VisaSession : ISession
    {
        internal string Resource;

        public void Dispose()
        {
            this.Resource = null;
        }
    }
}

namespace Keysight.ModularInstruments.Core.Utility
{
    public interface IApiSession
    {
    }

    public class CoreApiSession : IApiSession
    {
    }

    public class ErrorLog
    {
        public void AddError(Exception e)
        {
            Console.WriteLine("error " + e.Message);
        }
    }
}

namespace Keysight.ModularInstruments.M9xxxSupport
{
    public interface IM9xxxReference
    {
        void Close();
    }

    public static class Support
    {
        public static void OpenSession(ISession session, string resource, int timeout, bool idQuery, bool shared)
        {
            string present = Environment.GetEnvironmentVariable("VISA_RESOURCES") ?? "";
            if (Array.IndexOf(present.Split(';'), resource) < 0)
                throw new InvalidOperationException("Resource not found: " + resource);
            ((VisaSession)session).Resource = resource;
            Console.WriteLine("open " + resource + " shared=" + shared);
        }
    }
}

namespace Agilent.ModularInstruments.M9300
{
    public class ReferenceModule : IM9xxxReference
    {
        private readonly VisaSession mSession;

        public ReferenceModule(IApiSession api, string name, int model, ISession session, object options, Dictionary<string, string> optStrings)
        {
            this.mSession = (VisaSession)session;
        }

        public ErrorLog ErrorLog { get; } = new ErrorLog();

        public bool UseExternalReference
        {
            set { Console.WriteLine("reference " + (value ? "external " : "internal ") + this.mSession.Resource); }
        }

        public void Initialize()
        {
            Console.WriteLine("initialize " + this.mSession.Resource);
        }

        public void Close()
        {
            Console.WriteLine("close " + this.mSession.Resource);
            this.mSession.Dispose();
        }
    }
}
