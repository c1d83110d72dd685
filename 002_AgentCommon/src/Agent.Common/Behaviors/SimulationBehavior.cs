/*
 * Simulates a generic acquisition device. After "Initialized" and "Armed", it waits up to ten
 * seconds for either a timeout or a "TriggerSimulation" message, then sends "Triggered". It then
 * picks a random stored sample matching the category, teeth, gender and file type, and sends it as
 * a model, a volume path or a sanitized image. OnMessage and the worker task share the trigger
 * flag under a lock. The worker clears the flag at the start of each acquisition.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Common.Models;

namespace Agent.Common.Behaviors
{
    public class SimulationBehavior : AcquisitionBehavior
    {
        private const int InitializeWait = 1000;
        private const int ArmWait = 1000;
        private const int TriggerWait = 10000;

        /// <summary>
        /// Written by OnMessage and read by the worker's wait loop. It is accessed only inside a
        /// lock on _locker.
        /// </summary>
        private bool _triggerSimulation;

        private readonly object _locker = new object();

        protected override void OnMessage(AgentMessage agentMessage)
        {
            // The base handler runs first, so the common message handling still applies before the
            // trigger check.
            base.OnMessage(agentMessage);

            if (agentMessage.Message == "TriggerSimulation")
            {
                lock (_locker)
                {
                    _triggerSimulation = true;
                }
            }
        }

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            if (parameters.Name == "Simulation")
            {
                RunAcquisitionTask(AcquireSimulation);
            }
            else
            {
                Error("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.", null);
            }
        }
        
        void AcquireSimulation(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Volume requests are switched to image acquisition on the caller's parameters object.
            // The later file-type filter and branch choice therefore treat them as images.
            if (parameters.Category == "ThreeDeeVolume")
                parameters.IsImageAcquisition = true;

            // Clears any trigger received before this run, so only a message arriving during this
            // acquisition can end the wait early.
            lock (_locker)
            {
                _triggerSimulation = false;
            }

            Thread.Sleep(InitializeWait);
            SendAgentMessage("Initialized");

            cancellationToken.ThrowIfCancellationRequested();
            // Wait an extra moment for digital sensors.
            if (parameters.Category == "DigitalSensor")
            {
                Thread.Sleep(ArmWait);
            }

            SendAgentMessage("Armed");
            
            var startTime = DateTime.Now;
            // The wait ends after 10 s or on a trigger, whichever comes first. In both cases
            // "Triggered" is sent, so a timeout is not treated as an error.
            while (DateTime.Now - startTime < TimeSpan.FromMilliseconds(TriggerWait))
            {
                Thread.Sleep(250);

                lock (_locker)
                {
                    if (_triggerSimulation) break;
                }
                // Cancellation is checked after the trigger flag, so a trigger seen in the same
                // 250 ms step ends the wait instead of cancelling.
                cancellationToken.ThrowIfCancellationRequested();
            }

            SendAgentMessage("Triggered");

            var candidateSimulations = SimulationImage.NarrowCandidatesByCategory(
                SimulationImage.SimulationImages, parameters.Category);

            // With no requested teeth, only samples that carry no tooth numbers qualify. For
            // example, a request without teeth never picks a sample tagged with teeth.
            candidateSimulations = parameters.ToothNumbers.Length > 0 
                ? SimulationImage.NarrowCandidatesByTeeth(candidateSimulations, parameters.ToothNumbers) 
                : candidateSimulations.Where(i => i.ToothNumbers.Length == 0).ToArray();

            // Camera samples must also match the requested gender.
            if (parameters.Category == "DigitalCamera")
            {
                candidateSimulations =
                    candidateSimulations.Where(i => i.Gender == parameters.Gender).ToArray();
            }

            // For 3D categories, .png files serve image acquisitions, and every other extension is
            // treated as the model or volume file. The comparison is case-insensitive through
            // ToLower.
            if (parameters.Category == "ThreeDeeModel" || parameters.Category == "ThreeDeeVolume")
            {
                candidateSimulations = parameters.IsImageAcquisition
                    ? candidateSimulations.Where(i => Path.GetExtension(i.ImagePath).ToLower() == ".png").ToArray()
                    : candidateSimulations.Where(i => Path.GetExtension(i.ImagePath).ToLower() != ".png").ToArray();
            }

            // Random.Next(n) returns an index from 0 to n-1, so each remaining candidate is
            // equally likely.
            var simulation = candidateSimulations.ElementAt(new Random().Next(candidateSimulations.Length));

            var deviceAttributes = new SimulationDeviceAttributes
            {
                Gender = simulation.Gender,
                Category = parameters.Category,
                ToothNumbers = simulation.ToothNumbers
			};



            // Models are sent as the raw file bytes, volumes are sent by file path without being
            // read, and all other cases pass through SanitizeImageHandler.
            if (parameters.Category == "ThreeDeeModel" && !parameters.IsImageAcquisition)
            {
                var imageBytes = File.ReadAllBytes(simulation.ImagePath);
                SendAgentMessage("ImageReady", deviceAttributes);
                SendModelAndThumbnail(imageBytes);
            }
            else if (parameters.Category == "ThreeDeeVolume" && !parameters.IsImageAcquisition)
            {
                SendAgentMessage("ImageReady", deviceAttributes);
                SendVolumeAndThumbnail(new []{ simulation.ImagePath });
            }
            else
            {
                var imageBytes = File.ReadAllBytes(simulation.ImagePath);
                var images = SanitizeImageHandler(imageBytes, parameters.Category, parameters.Name);
                SendAgentMessage("ImageReady", deviceAttributes);
                SendImageAndThumbnail(images[0], images[1]);
            }
        }
    }
}
