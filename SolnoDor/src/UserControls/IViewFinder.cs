/*
 * Display contract for the viewfinder. It covers debug text, status messages, OCR results, a
 * default or four-corner target with a detection status, and a set of points.
 */
using SolnoDor.Recognition;
using System.Collections.Generic;
using Windows.Foundation;

namespace SolnoDor.UserControls
{
    public interface IViewFinder
    {
        void DisplayDebugStatus(string text);
        void DisplayMessage(ViewfinderMessage msg);
        void DisplayOcrResult(OcrResult result);
        void SetDefaultTarget(DetectionStatus detectionStatus);
        void SetNewTarget(Point uleft, Point uright, Point lleft, Point lright, int uleftIndex, DetectionStatus detectionStatus);
        void SetPointSet(IList<Point> points);
    }
}
