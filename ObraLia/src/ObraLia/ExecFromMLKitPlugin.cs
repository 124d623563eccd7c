/*
 * Turns face data that arrives as text into avatar pose and tracking updates. ReceiveAllVertex
 * parses a vertex list and derives a position from the average of eight points and a rotation from
 * eye, cheek and vertex 4 points. It writes both to this transform, hands the transform and the
 * vertices to FaceTrackingManager, and clears the failed-detection flag. OutputLogError sets that
 * flag, and OnChangeBoundingBox parses a bounding box string into boudingBox.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ObraLia
{
    public class ExecFromMLKitPlugin : MonoBehaviour
    {
        [SerializeField] FaceTrackingManager faceTrackingManager;
        [SerializeField] TrackingUIManager trackingUIManager;

        public Vector3 boudingBox = new Vector3(0, 0, 0);
        public bool isShowLog = false;

        public void OnChangeBoundingBox(string position)
        {
            // Expects the form (x, y - w, z): "(10, 20 - 30, 40)" yields x 10, y 20 and z 40, and
            // the part between " - " and the last comma is skipped; the offsets of 2 skip a comma
            // and a space.
            int valueIndex = position.IndexOf("(") + 1;

            int y_Index = position.IndexOf(",") + 2;
            int z_Index = position.LastIndexOf(",") + 2;
            string xText = position.Substring(valueIndex, position.IndexOf(",") - valueIndex);
            string yText = position.Substring(y_Index, position.IndexOf(" - ") - y_Index);
            string zText =
                position.Substring(z_Index, position.IndexOf(")") - z_Index);


            // Each value is scaled by 1/200, with y also flipped and raised by 1.5, so the example
            // gives 0.05, 1.4 and 0.2.
            boudingBox.x = float.Parse(xText) / 200;
            boudingBox.y = (float.Parse(yText) / 200) * (-1) + 1.5f;
            boudingBox.z = float.Parse(zText) / 200;
        }

        public void ReceiveAllVertex(string allVertData)
        {
            // Drops the final character; rows then split on ':' and values on ','. "1,2,3:4,5,6:"
            // gives two vertices, and only the first three values of a row are used.
            allVertData = allVertData.Remove(allVertData.Length - 1);

            string[] rows = allVertData.Split(':');

            List<Vector3> vertices = new List<Vector3>();

            foreach (string row in rows)
            {
                var cols = row.Split(',').Select(s => float.Parse(s)).ToArray();
                vertices.Add(new Vector3(cols[0], cols[1], cols[2]));
            }

            // A count other than 468 is only logged, and processing continues.
            if (vertices.Count != 468)
            {
                Debug.LogError("頂点情報が正しく取得できていない");
            }
            
            var avatarTransform = transform;
            avatarTransform.localPosition = GetPosition(vertices);
            avatarTransform.localEulerAngles = GetRotation(vertices);

            faceTrackingManager.UpdateAvatarTransform(avatarTransform);
            faceTrackingManager.UpdateBlendShape(vertices, null);

            // Any successful frame clears the flag that OutputLogError sets.
            if (trackingUIManager.FailedFaceDetection)
            {
                trackingUIManager.FailedFaceDetection = false;
            }
        }


        private Vector3 GetPosition(List<Vector3> vertices)
        {
            // The position uses the average of these eight vertices.
            int[] calibrationVertexIndices = { 234, 93, 132, 127, 356, 454, 323, 361 };
            List<float> list_x = new List<float>();
            List<float> list_y = new List<float>();
            List<float> list_z = new List<float>();
            foreach (var index in calibrationVertexIndices)
            {
                list_x.Add(vertices[index].x);
                list_y.Add(vertices[index].y);
                list_z.Add(vertices[index].z);
            }


            //呼んだらキツイので、一時的に変数を作成
            float MvMult = 500 * (2 - faceTrackingManager.MovementMultiplier);

            // With MovementMultiplier 1 the divisor is 500, so averages of 300, 200 and 100 give
            // -0.2, 0.4 and 0.2; a multiplier of 1.5 halves the divisor and doubles the movement.
            float x = ((list_x.Average() / MvMult) - 0.4f) * (-1);
            float y = ((list_y.Average() / (-MvMult)) + 0.8f);
            float z = list_z.Average() / MvMult;

            return new Vector3(x, y, z);
        }

        private Vector3 GetRotation(List<Vector3> vertices)
        {
            Vector3 leftEye = vertices[145];
            Vector3 rightEye = vertices[374];
            Vector3 foreHead = vertices[4];
            Vector3 leftCheek = vertices[234];
            Vector3 rightCheek = vertices[454];

            Vector3 midEyeCoords = (rightEye + leftEye) / 2;
            Vector3 face_y = (leftCheek - rightCheek).normalized;
            Vector3 face_x = (foreHead - midEyeCoords).normalized;
            Vector3 face_z = Vector3.Cross(face_y, face_x).normalized;
            // Looks along the line from vertex 4 toward the eye midpoint, using the cross product
            // of the cheek and eye axes as up.
            Quaternion faceRotation = Quaternion.LookRotation((midEyeCoords - foreHead).normalized, face_z);
            Vector3 euler = faceRotation.eulerAngles;
            // Net effect: x becomes 35 minus euler x, y is negated, and z becomes euler z plus
            // 180, so euler (10, 20, 30) gives (25, -20, 210).
            float calibX = euler.x * (-1);
            float calibY = euler.y * (-1);
            float calibZ = euler.z * (-1);
            calibZ = ((calibZ) * (-1));
            calibZ = calibZ + 180;
            calibX = calibX + 35;

            return new Vector3(calibX, calibY, calibZ);
        }

        public void OutputLogError(string str)
        {
            if (isShowLog)
            {
                Debug.LogError(str);
            }

            // Sets the flag even when logging is off; the next ReceiveAllVertex clears it.
            trackingUIManager.FailedFaceDetection = true;
        }

        public void OutputLog(string str)
        {
            if (isShowLog)
            {
                Debug.Log(str);
            }
        }
    }
}
