/*
 * Maps a StorageControllerSnapshot to the storage_controller check result. A null, unreadable or
 * Unknown snapshot gives could_not_check with a single completeness item. Otherwise MissingDriver
 * produces an attention result, VendorStack produces a healthy informational result, and any other
 * state gets the healthy recognized-stack result. Readable results all share the ten evidence
 * items built by Evidence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lordalix.PcDiagnostics.Engine
{
    internal static class StorageControllerRule
    {
        /// <summary>
        /// States are tested in order, so MissingDriver takes precedence over VendorStack. Every
        /// state other than Unknown, MissingDriver and VendorStack reaches the final generic
        /// result.
        /// </summary>
        internal static EssentialCheckResult Evaluate(
            DateTime observedAtUtc,
            StorageControllerSnapshot snapshot)
        {
            // Round-trip "o" format in UTC keeps the timestamp culture-independent.
            string timestamp = observedAtUtc.ToUniversalTime()
                .ToString("o", CultureInfo.InvariantCulture);
            if (snapshot == null || !snapshot.Readable || snapshot.State == StorageControllerState.Unknown)
            {
                // A null snapshot has no Limitation, so a fixed text is used as the limitation.
                return Result(
                    timestamp,
                    "could_not_check",
                    "information",
                    "unknown",
                    "O controlador de armazenamento não pôde ser verificado",
                    "Uma fonte WMI ficou incompleta, ambígua ou fora do limite seguro.",
                    snapshot == null ? "No evidence." : snapshot.Limitation,
                    "Não alteres o modo SATA/RAID/VMD nem instales drivers a partir desta leitura.",
                    new List<EssentialEvidence> { Item("Completude da leitura", "Unknown", "Read-only storage-controller aggregate") });
            }

            List<EssentialEvidence> evidence = Evidence(snapshot);
            if (snapshot.State == StorageControllerState.MissingDriver)
            {
                return Result(
                    timestamp,
                    "attention",
                    "medium",
                    "confirmed",
                    "Um dispositivo de armazenamento não tem driver",
                    "O Windows reporta o código PnP 28 em pelo menos um dispositivo da classe de armazenamento. Isto descreve apenas o estado actual.",
                    snapshot.Limitation,
                    "Confirma o dispositivo no Gestor de Dispositivos e usa apenas o driver oficial do fabricante do PC ou componente.",
                    evidence);
            }
            if (snapshot.State == StorageControllerState.VendorStack)
            {
                return Result(
                    timestamp,
                    "healthy",
                    "information",
                    "confirmed",
                    "Foi detectado um stack RAID ou VMD suportado",
                    "O Windows está a usar actualmente um stack vendor RAID/VMD. Isto é informação normal e não representa uma falha.",
                    snapshot.Limitation,
                    "Não alteres o modo do controlador com base neste resultado; essa mudança pode impedir o arranque.",
                    evidence);
            }
            // Reached by any remaining readable state; its summary describes NVMe or AHCI classes
            // without checking the counts itself.
            return Result(
                timestamp,
                "healthy",
                "healthy",
                "confirmed",
                "O stack de armazenamento foi identificado",
                "Os controladores actuais usam classes NVMe ou AHCI reconhecidas e não há código PnP 28 na amostra agregada.",
                snapshot.Limitation,
                "Não é necessária qualquer alteração ao controlador com base neste resultado.",
                evidence);
        }

        /// <summary>
        /// The controller-source and PnP-source items are the fixed text Readable, because only
        /// readable snapshots reach this method. The signed-driver source comes from the snapshot,
        /// and Gap sets it to Unknown.
        /// </summary>
        private static List<EssentialEvidence> Evidence(StorageControllerSnapshot snapshot)
        {
            return new List<EssentialEvidence>
            {
                Item("Estado do controlador", snapshot.State.ToString(), "Storage-controller aggregate"),
                Item("Controladores", snapshot.Controllers, "Win32_SCSIController aggregate"),
                Item("Controladores NVMe", snapshot.NvmeControllers, "Current service-class aggregate"),
                Item("Controladores AHCI", snapshot.AhciControllers, "Current service-class aggregate"),
                Item("Controladores RAID/VMD vendor", snapshot.VendorControllers, "Current service-class aggregate"),
                Item("Controladores de classe desconhecida", snapshot.UnknownControllers, "Current service-class aggregate"),
                Item("Dispositivos com erro 28", snapshot.Error28Devices, "Win32_PnPEntity aggregate"),
                Item("Fonte dos controladores", "Readable", "Win32_SCSIController completeness"),
                Item("Fonte PnP", "Readable", "Win32_PnPEntity completeness"),
                Item("Fonte dos drivers", snapshot.SignedDriverSource, "Win32_PnPSignedDriver completeness")
            };
        }

        /// <summary>
        /// Invariant culture keeps counts free of locale-specific formatting.
        /// </summary>
        private static EssentialEvidence Item(string label, int value, string source)
        {
            return Item(label, value.ToString(CultureInfo.InvariantCulture), source);
        }

        private static EssentialEvidence Item(string label, string value, string source)
        {
            return new EssentialEvidence { label = label, value = value, source = source };
        }

        /// <summary>
        /// Every result uses the id storage_controller and the area storage; only the passed fields
        /// vary.
        /// </summary>
        private static EssentialCheckResult Result(
            string timestamp,
            string outcome,
            string severity,
            string confidence,
            string title,
            string summary,
            string limitation,
            string action,
            List<EssentialEvidence> evidence)
        {
            return new EssentialCheckResult
            {
                id = "storage_controller",
                area = "storage",
                outcome = outcome,
                severity = severity,
                confidence = confidence,
                title = title,
                summary = summary,
                limitation = limitation,
                recommendedAction = action,
                observedAtUtc = timestamp,
                evidence = evidence
            };
        }
    }
}
