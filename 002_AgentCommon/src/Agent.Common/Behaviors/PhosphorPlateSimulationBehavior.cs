/*
 * Simulates a phosphor plate scanner. It filters the stored sample images by category and, when
 * teeth are requested, by tooth numbers, then sends "Initialized" and "Armed". For each image it
 * waits a scan interval while polling for cancellation, sends "Triggered", then sends the image
 * with its thumbnail and the sample's attributes. An instance index carries over between
 * acquisitions, so repeated runs step through the candidate list instead of restarting at the
 * first image.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Common.Models;

namespace Agent.Common.Behaviors
{
    public class PhosphorPlateSimulationBehavior : AcquisitionBehavior
    {
        private const int InitializeWait = 2000;
        private const int ScanImageWait = 5000;
        private const int FinishScanningWait = 1000;
        
        /// <summary>
        /// Position in the candidate list. It persists across calls and is reset to zero only at
        /// the start of a run, and only when it has reached or passed the end of the current list.
        /// </summary>
        private int _simulationIndex;

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            // Only the "PhosphorPlateSimulation" name starts the worker task. Any other name is
            // reported through Error and nothing is acquired.
            if (parameters.Name == "PhosphorPlateSimulation")
            {
                RunAcquisitionTask(AcquireSimulation);
            }
            else
            {
                Error("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.", null);
            }
        }

        private void AcquireSimulation(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var candidateSimulations = SimulationImage.NarrowCandidatesByCategory(
                SimulationImage.SimulationImages, parameters.Category);

            // With no requested tooth numbers, the category filter alone decides the candidates.
            if (parameters.ToothNumbers.Length > 0)
            {
                candidateSimulations = SimulationImage.NarrowCandidatesByTeeth(candidateSimulations, parameters.ToothNumbers);
            }

            // The candidates are materialised once, so the index lookups and the Length bound
            // refer to the same fixed list for the whole loop.
            var simulationOptions = candidateSimulations.ToArray();

            Thread.Sleep(InitializeWait);
            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            cancellationToken.ThrowIfCancellationRequested();

            // Example: if the last run stopped at index 3 of 3 options, this run restarts at 0. If
            // the list is now 5 long, it continues at 3.
            if (_simulationIndex >= simulationOptions.Length)
            {
                _simulationIndex = 0;
            }

            // Every call sends at least one image. With 4 options and a starting index of 1, a
            // non-single acquisition sends 3 images and leaves the index at 4.
            do
            {
                var startTime = DateTime.Now;
                // The 5 s scan wait is split into 250 ms sleeps so that cancellation is noticed
                // within about a quarter second.
                while (DateTime.Now - startTime < TimeSpan.FromMilliseconds(ScanImageWait))
                {
                    Thread.Sleep(250);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                SendAgentMessage("Triggered");

                var simulation = simulationOptions[_simulationIndex];
                var deviceAttributes = new SimulationDeviceAttributes
                {
                    Gender = simulation.Gender,
                    Category = parameters.Category,
                    ToothNumbers = simulation.ToothNumbers
                };
                var imageBytes = File.ReadAllBytes(simulation.ImagePath);
                var images = SanitizeImageHandler(imageBytes, parameters.Category, parameters.Name);
                SendAgentMessage("ImageReady", deviceAttributes);
                // The first sanitized buffer is sent as the image and the second as its thumbnail.
                SendImageAndThumbnail(images[0], images[1]);
                _simulationIndex++;
            } while (!parameters.IsSingleAcquisition && _simulationIndex < simulationOptions.Length);
            
            Thread.Sleep(FinishScanningWait);
        }
    }
}
