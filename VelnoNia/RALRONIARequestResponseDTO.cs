/*
 * Declares nested data-transfer classes that mirror JSON request and response bodies, with
 * property names spelled like the JSON keys in camelCase or snake_case so a name-based serializer
 * can map them. The classes hold no logic except two derived properties on Host. Some shapes nest
 * others: a disk list holds Entity items with an Addr, a snapshot holds a create specification
 * with disks and NICs, and a V2 VM list pairs paging metadata with VM entries.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace VelnoNia
{
    public class RALRONIARequestResponseDTO
    {
        public class Metadata
        {
            public int grandTotalEntities { get; set; }
            public int totalEntities { get; set; }
         }

        public class Addr
        {
            public string deviceBus { get; set; }
            public int deviceIndex { get; set; }
         }

        public class Entity
        {
            public Addr addr { get; set; }
            public bool isCdrom { get; set; }
            public bool isEmpty { get; set; }
            public string vmDiskUuid { get; set; }
            public string sourceVmDiskUuid { get; set; }
            public string sourceImage { get; set; }
            /// <summary>
            /// Declared as long, whereas the otherwise matching VmDisk class declares containerId
            /// as int.
            /// </summary>
            public long containerId { get; set; }
            public string containerUuid { get; set; }
            public bool isSCSIPassthrough { get; set; }
            public string id { get; set; }
        }

        public class GetDisksResponseObject
        {
            public Metadata metadata { get; set; }
            public List<Entity> entities { get; set; }
        }
        public class ContainerDetails
        {
            public string id { get; set; }
            public string containerUuid { get; set; }

        }

        public class GetSnapshotResponseObject
        {
            public string uuid { get; set; }
            public bool deleted { get; set; }
            public string groupUuid { get; set; }
            public string vmUuid { get; set; }
            public string snapshotName { get; set; }


            public VmCreateSpecification vmCreateSpecification { get; set; }

            public class VmCreateSpecification
            {
                public string name { get; set; }

                /// <summary>
                /// Resolves to the nested GetSnapshotResponseObject.VmDisk, not to the outer VmDisk
                /// with addr and containerId.
                /// </summary>
                public List<VmDisk> vmDisks { get; set; }

                public int memoryMb { get; set; }

                public int numCoresPerVcpu { get; set; }

                public int numVcpus { get; set; }

                /// <summary>
                /// No VmNic is nested in this class, so this list uses the outer
                /// RALRONIARequestResponseDTO.VmNic.
                /// </summary>
                public List<VmNic> vmNics { get; set; }
             }

            public class DiskAddress
            {
                public string deviceBus { get; set; }
                /// <summary>
                /// Snake_case name next to the camelCase deviceBus, so the two keys of one address
                /// object follow different naming.
                /// </summary>
                public int device_index { get; set; }

             }

            public class VmDisk
            {
                public DiskAddress diskAddress { get; set; }
                /// <summary>
                /// Nullable, so a missing key leaves null rather than false; isEmpty is typed
                /// object and keeps whatever value type the serializer produces.
                /// </summary>
                public bool? isCdrom { get; set; }
                public object isEmpty { get; set; }
                public VmDiskClone vmDiskClone { get; set; }
             }

            public class VmDiskClone
            {
                public string vmDiskUuid { get; set; }
                public string snapshotGroupId { get; set; }

                public string containerUuid { get; set; }
                /// <summary>
                /// Carries both vmDiskUuid and vmdisk_uuid, so either spelling of the key in a body
                /// fills its own property.
                /// </summary>
                public string vmdisk_uuid { get; set; }

             }
        }

        public class VMDetailsFromUtilsApi
        {
            public string vm_uuid { get; set; }
            public string vm_name { get; set; }
            public string power_state { get; set; }
            public string host_uuid { get; set; }

        }

        /// <summary>
        /// Generic wrapper for any response whose items sit under an entities key, for example
        /// ResultFromUtilsApi&lt;VMDetailsFromUtilsApi&gt; for a VM list.
        /// </summary>
        public class ResultFromUtilsApi<T>
        {
            public IList<T> entities { get; set; }

        }

        public class Host
        {
            public string clusterUuid { get;set;}
            public string hypervisorFullName { get;set;}
            public string serviceVMId { get;set;}
            public string uuid { get;set;}
            public int numCpuCores { get;set;}
            public int numCpuThreads { get;set;}
            public int numCpuSockets { get;set;}
            public long memoryCapacityInBytes { get;set;}
            public string serviceVMExternalIP { get;set;}
            public string name { get;set;}
            /// <summary>
            /// Reports the thread count as the vCPU count, so numCpuThreads 32 gives numVCpus 32.
            /// </summary>
            public int numVCpus { get { return numCpuThreads; } }
            /// <summary>
            /// Integer division truncates: 17179869184 bytes gives 16, and 17179869183 gives 15.
            /// The divisor 1024*1024*1024 is an int product, 1073741824, which fits in int and is
            /// promoted to long for the division.
            /// </summary>
            public long memoryCapacityInGB { get { return memoryCapacityInBytes / (1024 * 1024 * 1024); } }

        }

        /// <summary>
        /// Snake_case counterpart of the VM details; its disks and NICs use the lowercase
        /// vm_disk_info and vm_nics classes below.
        /// </summary>
        public class VMDetailsFromUtilsApiV2
        {
            public string uuid { get; set; }
            public string name { get; set; }
            public string power_state { get; set; }
            public string host_uuid { get; set; }
            public int memory_mb { get; set; }
            public int num_vcpus { get; set; }
            public int num_cores_per_vcpu { get; set; }
            public List<vm_disk_info> vm_disk_info { get; set; }
            public List<vm_nics> vm_nics { get; set; }
        }

        public class MetadataV2
        {
            public int grand_total_entities { get; set; }
            public int total_entities { get; set; }
            public int count { get; set; }
            public int end_index { get; set; }
            public int start_index { get; set; }
        }

        public class VMSListV2
        {
            public MetadataV2 metadata { get; set; }
            public List<VMDetailsFromUtilsApiV2> entities { get; set; }
        }

        public class vm_disk_info
        {
            public disk_address disk_address { get; set; }
            /// <summary>
            /// Holds a list of addresses in addition to the single disk_address; each of the two
            /// can be set on its own.
            /// </summary>
            public List<disk_address> lst_disk_address { get; set; }
            public bool is_cdrom { get; set; }
            public bool is_empty { get; set; }
            /// <summary>
            /// Typed double, so non-integer sizes are accepted.
            /// </summary>
            public double size { get; set; }
        }

        public class disk_address
        {
            public string device_bus { get; set; }
            public int device_index { get; set; }

            public string disk_label { get; set; }

            public string device_uuid { get; set; }

            public string storage_container_uuid { get; set; }
        }

        /// <summary>
        /// A different type from GetSnapshotResponseObject.VmDisk; it is the element type of
        /// Config.vmDisks and has the same fields as Entity, apart from the int containerId.
        /// </summary>
        public class VmDisk
        {
            public Addr addr { get; set; }
            public bool isCdrom { get; set; }
            public bool isEmpty { get; set; }
            public string vmDiskUuid { get; set; }
            public string sourceVmDiskUuid { get; set; }
            public string sourceImage { get; set; }
            public int containerId { get; set; }
            public string containerUuid { get; set; }
            public bool isSCSIPassthrough { get; set; }

            public string id { get; set; }
        }

        public class VmNic
        {
            public string macAddress { get; set; }
            public string networkUuid { get; set; }
            public string model { get; set; }
            public bool isConnected { get; set; }
        }

        public class Config
        {
            public string name { get; set; }
            public string description { get; set; }
            public int numVcpus { get; set; }
            public int numCoresPerVcpu { get; set; }
            public int memoryMb { get; set; }
            public List<VmDisk> vmDisks { get; set; }
            public List<VmNic> vmNics { get; set; }
        }

        public class VmDetails
        {
            public string uuid { get; set; }
            public int logicalTimestamp { get; set; }
            public Config config { get; set; }
            public string hostUuid { get; set; }
            public string state { get; set; }

        }

        public class CompletedTasks
        {
            /// <summary>
            /// Completed task entries arrive under completed_tasks_info, and each one carries a
            /// status, an optional error and a percentage.
            /// </summary>
            public System.Collections.Generic.IList<CompletedTask> completed_tasks_info { get; set; }
        }

        public class CompletedTask
        {
            public string uuid { get; set; }
            public string operation_type { get; set; }
            public string progress_status { get; set; }
            /// <summary>
            /// Named meta_response in the body but typed as TaskError, so only error_code and
            /// error_detail are read from it.
            /// </summary>
            public TaskError meta_response { get; set; }

            /// <summary>
            /// Nullable, so an absent percentage stays null instead of reading as 0.
            /// </summary>
            public int? percentage_complete { get; set; }
        }

        public class TaskError
        {
            public int error_code { get; set; }
            public string error_detail { get; set; }
        }

        public class vm_nics
        {
            public string mac_address { get; set; }
            public string network_uuid { get; set; }
            public string nic_uuid { get; set; }
            public string ip_address { get; set; }
        }
        /// <summary>
        /// Each inner list in row_list is one row of strings; timestamp_msecs is 64-bit, so
        /// millisecond counts beyond int range still fit.
        /// </summary>
        public class InsightRequest
        {
            public List<string> column_list { get; set; }
            public List<string> dimension_list { get; set; }
            public List<List<string>> row_list { get; set; }
            public string table_name { get; set; }
            public Int64 timestamp_msecs { get; set; }
        }
        public class ClusterInfoResponse
        {
            public string clusterUuid { get; set; }
            public string version { get; set; }
            public List<string> clusterGpus { get; set; }
            public List<string> blockSerials { get; set; }
        }

    }
}
