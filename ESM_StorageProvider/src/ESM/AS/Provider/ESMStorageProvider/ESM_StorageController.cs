/*
 * Exposes storage controllers as WMI instances, one object per entry in the controller list held
 * by ESM_StorageCommon. Both static actions first run ESMStorageInitProvaider and only then ask
 * ESM_StorageCommon for its instance with the controller-list section code, so that order must be
 * kept. The get action then picks one entry by Index, and the enum action hands out the whole
 * list. Any failure is logged with the exception's type name and message and reaches the caller
 * only as a new InstrumentationException.
 */
using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// A storage controller (host adapter).
    /// </summary>
    [System.Serializable()]
    [ManagementEntity]
    [StructLayout(LayoutKind.Sequential)]
    public class ESM_StorageController
    {
        /// <summary>
        /// Key by which WMI binds an instance; ESMStorageCtrlGetAction matches its argument against
        /// this value, not against a position in the list.
        /// </summary>
        [ManagementKey]
        public ushort Index { get; set; }

        /// <summary>
        /// InterfaceTypeKeys value of the controller.
        /// </summary>
        [ManagementProbe]
        public short InterfaceType { get; set; }

        [ManagementProbe]
        public string Model { get; set; }

        /// <summary>
        /// 0xFFFF while not known.
        /// </summary>
        [ManagementProbe]
        public ushort InterruptNumber { get; set; } = 0xffff;

        [ManagementProbe]
        public string Driver { get; set; }

        [ManagementProbe]
        public string DriverVersion { get; set; }

        /// <summary>
        /// Static method that returns the ESM_StorageController instance of an Index.
        /// </summary>
        [ManagementBind]
        public static ESM_StorageController ESMStorageCtrlGetAction(ushort index)
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageController_getAction_Start---");

                ESM_StorageCommon.ESMStorageInitProvaider();
                // ESM_STRG_SETCTRLIST selects the controller-list section of the shared data.
                ESM_StorageCommon commonData = ESM_StorageCommon.ESMStorageGetInstance((ushort)ProviderFunctionTypes.ESM_STRG_SETCTRLIST);

                // Only an index above Count is refused here: with 3 controllers, index 4 fails at
                // once, while index 3 passes and is left to the Find below.
                if (commonData.StorageControllerList.Count < index)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Index not found");
                    throw new InstrumentationException();
                }

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageController_getAction_End---");
                // Find yields null when no entry carries this Index, and the ?? turns that into an
                // InstrumentationException.
                return commonData.StorageControllerList.Find(ins => ins.Index == index) ?? throw new InstrumentationException();
            }
            catch (Exception ex)
            {
                // The InstrumentationException thrown inside the try lands here too, so an unknown
                // index is logged twice, first as "Index not found" and then with the exception's
                // type name.
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageController_getAction_End---");
                throw new InstrumentationException();
            }
        }

        /// <summary>
        /// Static method that returns every ESM_StorageController instance.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable<ESM_StorageController> ESMStorageCtrlEnumAction()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageController_enumAction_Start---");

                ESM_StorageCommon.ESMStorageInitProvaider();
                ESM_StorageCommon commonData = ESM_StorageCommon.ESMStorageGetInstance((ushort)ProviderFunctionTypes.ESM_STRG_SETCTRLIST);

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageController_enumAction_End---");
                // Hands back the list held by the ESM_StorageCommon instance; no copy is made
                // here.
                return commonData.StorageControllerList;
            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageController_enumAction_End---");
                throw new InstrumentationException();
            }
        }
    }
}
