/*
 * Holds the storage schema that links a 3D view to its camera, and the static state that the
 * camera updater shares. ViewEntity stores the camera element's integer id and an optional lens
 * name on each view.
 */
using System;
using VCExtensibleStorageExtension;
using VCExtensibleStorageExtension.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace Pritatro.CameraView
{
    public static class CameraViewUtils
    {
        /// <summary>
        /// This one string is both the schema attribute id and the GUID the updater filters by, so
        /// the two always match.
        /// </summary>
        public const string schemaString = "34EC84DB-12A2-474F-8990-45EA1DDDB0C8";
        public static Guid schemaGUID = new Guid(schemaString);

        public static bool updaterIsRunning = false;

        /// <summary>
        /// CameraViewUpdater.Execute toggles this between 1 and 2; only while it is 1 are views
        /// rebuilt.
        /// </summary>
        public static int caseswitch = 1;

        [Schema(schemaString, "cameraSchema")]
        public class ViewEntity : IRevitEntity
        {
            [Field]
            public int cameraId { get; set; }


            [Field]
            public string lensName { get; set; }

        }

        

        
    }
}
