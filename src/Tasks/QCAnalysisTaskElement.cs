/*
 * Declares the QC analysis element choices Custom, Al, Cu and C, with implicit values 0 to 3 in
 * that order.
 */
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;
using Aspex.Internal.EDS;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.AFA;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
    public enum QCAnalysisTaskElement
    {
        Custom,
        Al,
        Cu,
        C
    }
}
