/*
 * Runs as a Windows service that, on start, opens a VISA session to a reference module and sets
 * whether it uses an external reference clock, then closes it on stop. OnStart reads command-line
 * switches for shared-chassis and external-reference modes. It then calls CreateReference with a
 * chassis slot address, retrying with "M9300A" if that call throws. CreateReference serializes
 * opening across processes with a named system mutex and returns the module, or null if the mutex
 * is not acquired in time.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using Agilent.ModularInstruments.M9300;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.M9xxxSupport;

namespace Keysight.LORROVIK.Services.M9300
{
    class Program
    {
        static void Main(string[] args)
        {
            ServiceBase.Run(new ReferenceWrapper());
        }
    }

    // Service wrapper around the reference module that allows external reference settings.
    public class ReferenceWrapper : ServiceBase
    {
        private IM9xxxReference mRefMod;

        public ReferenceWrapper()
        {
        }

        protected override void OnStart(string[] args)
        {
            // The switches come from the process command line, not from the args passed to
            // OnStart.
            string[] commandArgs = Environment.GetCommandLineArgs();
            bool sharedResource = false; // Not a "shared" M9018 Chassis by default.
            bool extReference = false; // Not using an external reference clock by default.

            if (commandArgs.Length > 0)
            {
                foreach (string argument in commandArgs)
                {
                    string arg = argument.ToLower();
                    // Matching is case-insensitive via ToLower, and since "/shared" contains "/s",
                    // either spelling sets the flag; the same holds for "/e" and "/externalref".
                    if (arg.Contains("/s") || (arg.Contains("/shared")))
                    {
                        sharedResource = true;
                    }
                    if (arg.Contains("/e") || (arg.Contains("/externalref")))
                    {
                        extReference = true;
                    }
                }
            }

            try
            {
                this.mRefMod = this.CreateReference("PXI::CHASSIS1::SLOT10", sharedResource, extReference);
            }
            catch (Exception)
            {
                this.mRefMod = this.CreateReference("M9300A", sharedResource, extReference);
            }
        }

        protected override void OnStop()
        {
            // mRefMod is null when the mutex wait timed out, hence the null-conditional call.
            this.mRefMod?.Close();
            this.mRefMod = null;
        }

        private IM9xxxReference CreateReference(string visaResource, bool sharedResource, bool extReference)
        {
            // Open instrument session.
            ISession session = null;
            Mutex mutex = null;
            bool locked = false;
            IApiSession api = new CoreApiSession();
            try
            {
                ReferenceModule result = null;
                var optStrings = new Dictionary<string, string>();
                mutex = new Mutex(false, "9b8325ce-e8fa-4320-9d0a-93780236615d");
                // On a timeout, locked stays false, nothing is opened and null is returned without
                // an exception, so OnStart does not try its second resource.
                locked = mutex.WaitOne(TimeSpan.FromSeconds(20));
                if (locked)
                {
                    session = new VisaSession();
                    Support.OpenSession(session, visaResource, 10000, false, sharedResource);

                    result = new ReferenceModule(api, "Reference", 4665, session, null, optStrings);
                    // Clearing the local hands the session to the module, so the catch below won't
                    // dispose a session the module now holds.
                    session = null;

                    try
                    {
                        result.Initialize();
                        result.UseExternalReference = extReference;
                    }
                    catch (Exception e)
                    {
                        // Initialization errors are recorded in the module's log rather than
                        // thrown, so the module is still returned and stored.
                        result.ErrorLog.AddError(e);
                    }
                }

                return result;
            }
            catch
            {
                if (session != null)
                    session.Dispose();

                throw;
            }
            finally
            {
                // Release is only valid after a successful WaitOne; Dispose runs either way.
                if (locked)
                    mutex?.ReleaseMutex();
                mutex?.Dispose();
            }
        }
    }
}
