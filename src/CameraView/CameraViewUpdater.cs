/*
 * Keeps 3D views that are linked to a camera in step with the camera's family instance. When Revit
 * reports modified elements, Execute finds each View3D whose stored camera entity holds that
 * element's id. It rebuilds each such view through Utils.MakeView, using the view's stored lens
 * name and its current display style. The static counter in CameraViewUtils lets this work run
 * only on alternate calls. Utils.CreatingNewView turns it off completely while that flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using VCExtensibleStorageExtension.ElementExtensions;

namespace Pritatro.CameraView
{
    public class CameraViewUpdater : IUpdater
    {
        /// <summary>
        /// Both ids are static, so constructing another updater overwrites the values that
        /// GetUpdaterId returns for every instance.
        /// </summary>
        static AddInId m_appId;
        static UpdaterId m_updaterId;
        
        

        public CameraViewUpdater(AddInId id)
        {
            m_appId = id;
            m_updaterId = new UpdaterId(m_appId, new Guid(
                 "FB1BF6B1-2C06-42d4-97C1-D2B4EB563EFA"));

        }

        public void Execute(UpdaterData updaterData)
        {
            if (Utils.CreatingNewView)
                return;
            // The counter alternates: case 1 rebuilds the views and sets it to 2, and the next
            // call only sets it back to 1. Of two Execute calls in a row, only the first touches
            // any view.
            switch (CameraViewUtils.caseswitch)
            {
                case 1:
                    Document doc = updaterData.GetDocument();
                    foreach (ElementId id in updaterData.GetModifiedElementIds())
                    {
                        FamilyInstance fi = doc.GetElement(id) as FamilyInstance;

                        // The storage filter keeps only elements that carry the camera schema. The
                        // Where clauses then match each stored cameraId against the modified
                        // element's integer id.
                        List<View3D> v3ds = new FilteredElementCollector(doc)
                             .OfClass(typeof(View3D))
                             .WherePasses(new Autodesk.Revit.DB.ExtensibleStorage.ExtensibleStorageFilter(CameraViewUtils.schemaGUID))
                             .Where(q => q.GetEntity<CameraViewUtils.ViewEntity>() != null)
                             .Where(q => q.GetEntity<CameraViewUtils.ViewEntity>().cameraId == id.IntegerValue)
                             .Cast<View3D>().ToList(); //return collection of views to update

                        foreach (View3D v3d in v3ds)
                        {
                            //lens may be null
                            string lensName = v3d.GetEntity<CameraViewUtils.ViewEntity>().lensName;

                            // Passing the view's own DisplayStyle keeps its current style when the
                            // view is rebuilt.
                            Utils.MakeView(fi, v3d, v3d.DisplayStyle, lensName);


                        }
                    }
                    CameraViewUtils.caseswitch = 2;
                    break;
                case 2:
                    CameraViewUtils.caseswitch = 1;
                    break;

            }
        }
        #region mandatory
        string IUpdater.GetAdditionalInformation()
        {
            return "";
        }

        ChangePriority IUpdater.GetChangePriority()
        {
            // Views priority places this updater among updaters that change views.
            return ChangePriority.Views;
        }

        public UpdaterId GetUpdaterId()
        {
            return m_updaterId;
        }

        string IUpdater.GetUpdaterName()
        {
            return "Camera View Updater";
        }
        #endregion

    }
}
