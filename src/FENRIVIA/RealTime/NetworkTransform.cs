/*
 * Keeps an object's position, rotation and optionally its spin in step across the network, using
 * one of several sync modes. The sending side writes state into a DataObject under four fixed keys
 * in OnSerialize, reading from the transform, a 2D rigidbody, a 3D rigidbody or a character
 * controller according to SyncMode. The receiving side reads that state in OnDeserialize into
 * target fields and stamps m_LastClientSyncTime. FixedUpdate raises the dirty flag when movement
 * passes a threshold, and on copies without authority it steers the body toward the targets each
 * physics step. Sender and receiver must share SyncMode, SyncRotationAxis, SyncSpin and
 * RotationSyncCompression, because these decide which keys and value types are written and read.
 */
using System.ComponentModel;
using System.Linq;
using Haste.Data;
using UnityEngine;


namespace FENRIVIA.RealTime
{
    [AddComponentMenu("FENRIVIA/Network Transform")]
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkTransform : NetworkBehaviour
    {
        public enum AxisSyncMode
        {
            None,
            AxisX,
            AxisY,
            AxisZ,
            AxisXY,
            AxisXZ,
            AxisYZ,
            AxisXYZ
        }

        public enum TransformSyncMode
        {
            SyncNone,
            SyncTransform,
            SyncRigidbody2D,
            SyncRigidbody3D,
            SyncCharacterController
        }

        public enum CompressionSyncMode
        {
            None,
            Low,
            High
        }

        /// <summary>
        /// Keys under which values are stored in the DataObject. The angle and spin keys hold
        /// either a single value or an array depending on the axis mode, so the reader must use the
        /// same mode as the writer.
        /// </summary>
        const byte PositionKey = 6;
        const byte VelocityKey = 7;
        const byte AngleKey = 8;
        const byte AngularVelocityKey = 9;

        Rigidbody m_RigidBody3D;
        Rigidbody2D m_RigidBody2D;
        public Rigidbody Rigidbody3D { get { return m_RigidBody3D; } }
        public Rigidbody2D Rigidbody2D { get { return m_RigidBody2D; } }

        Vector3 m_PrevPosition;
        Quaternion m_PrevRotation;

        [SerializeField]
        AxisSyncMode m_SyncRotationAxis = AxisSyncMode.AxisXYZ;
        public AxisSyncMode SyncRotationAxis { get { return m_SyncRotationAxis; } set { m_SyncRotationAxis = value; } }

        [SerializeField]
        TransformSyncMode m_TransformSyncMode;
        public TransformSyncMode SyncMode { get { return m_TransformSyncMode; } set { m_TransformSyncMode = value; } }

        [SerializeField]
        bool m_SyncSpin;
        public bool SyncSpin { get { return m_SyncSpin; } set { m_SyncSpin = value; } }

        /// <summary>
        /// Distance beyond which a received position is applied at once instead of being
        /// interpolated. The default is 5 units.
        /// </summary>
        [SerializeField]
        float m_SnapThreshold = 5.0f;
        public float MovementTheshold { get { return m_MovementTheshold; } set { m_MovementTheshold = value; } }
        public float SnapThreshold { get { return m_SnapThreshold; } set { m_SnapThreshold = value; } }

        /// <summary>
        /// Seconds between sends. The interpolation methods also use this as the time span over
        /// which they close the gap to a received target.
        /// </summary>
        [SerializeField]
        float m_SendInterval = 0.2F;

        /// <summary>
        /// Smallest position change in units, or rotation change in degrees, that marks the
        /// component dirty. InvalidateDirtyBit compares both kinds of change against this one
        /// value.
        /// </summary>
        [SerializeField]
        float m_MovementTheshold = 0.001f;

        /// <summary>
        /// Low and High take the same path: angles are sent as truncated 16-bit integers. None
        /// sends full floats.
        /// </summary>
        [SerializeField]
        CompressionSyncMode m_RotationSyncCompression;
        public CompressionSyncMode RotationSyncCompression { get { return m_RotationSyncCompression; } set { m_RotationSyncCompression = value; } }

        /// <summary>
        /// Zero applies a received rotation directly. Any other value scales the slerp factor.
        /// </summary>
        [SerializeField]
        float m_InterpolateRotation = 1.0f;
        public float InterpolateRotation { get { return m_InterpolateRotation; } set { m_InterpolateRotation = value; } }

        /// <summary>
        /// Zero places a received position directly. Any other value scales the catch-up velocity
        /// or step.
        /// </summary>
        [SerializeField]
        float m_InterpolateMovement = 1.0f;
        public float InterpolateMovement { get { return m_InterpolateMovement; } set { m_InterpolateMovement = value; } }

        /// <summary>
        /// Targets filled by the deserialize methods and consumed by the interpolation methods in
        /// FixedUpdate.
        /// </summary>
        Vector3 m_TargetSyncPosition;
        Vector3 m_TargetSyncVelocity;
        /// <summary>
        /// Per-physics-step movement for the character controller. It is set on each receive and
        /// zeroed once a send interval passes without a new one.
        /// </summary>
        Vector3 m_FixedPosDiff;
        Quaternion m_TargetSyncRotation3D;
        Vector3 m_TargetSyncAngularVelocity3D;

        float m_TargetSyncRotation2D;
        float m_TargetSyncAngularVelocity2D;

        [SerializeField]
        byte m_NetworkChannel = 2;
        public byte NetworkChannel
        {
            get { return m_NetworkChannel; }
            // Clamped to the Threshold.Channel range on assignment.
            set { m_NetworkChannel = (byte)Mathf.Clamp(value, Threshold.Channel.Min, Threshold.Channel.Max); }
        }

        /// <summary>
        /// Time of the last received update. Zero means none has arrived yet, and FixedUpdate uses
        /// that to hold off interpolation.
        /// </summary>
        float m_LastClientSyncTime;

        CharacterController m_CharacterController;
        public CharacterController CharacterContoller { get { return m_CharacterController; } }
        public float LastSyncTime { get { return m_LastClientSyncTime; } }


        void Awake()
        {
            // Any of the three body components may be absent and then stays null; the deserialize
            // method for that body returns early in that case. The starting pose becomes the
            // baseline for the first dirty check.
            m_RigidBody3D = GetComponent<Rigidbody>();
            m_RigidBody2D = GetComponent<Rigidbody2D>();
            m_CharacterController = GetComponent<CharacterController>();
            m_PrevPosition = transform.position;
            m_PrevRotation = transform.rotation;
            m_LastClientSyncTime = 0f;
        }

        /// <summary>
        /// Only ever raises DirtyBit: if the flag is already set, the method returns at once and
        /// never clears it. Distance is checked first, then rotation angle, both against the same
        /// threshold, and the flag is written false only when both are under it. With a threshold
        /// of 0.001, moving 0.0005 units while turning 0.0002 degrees stays clean, but turning 0.5
        /// degrees makes it dirty. The baseline is the pose recorded at the last serialize.
        /// </summary>
        void InvalidateDirtyBit()
        {
            if (DirtyBit)
                return;

            float delta = (transform.position - m_PrevPosition).magnitude;
            if (delta < MovementTheshold)
            {
                delta = Quaternion.Angle(m_PrevRotation, transform.rotation);
                if (delta < MovementTheshold)
                {
                    DirtyBit = false;
                    return;
                }
            }
            DirtyBit = true;
        }

        void FixedUpdate()
        {
            if (!RealtimeNetwork.IsNetworkActive)
                return;

            // Runs before the receive-time check, so changes are flagged even before any update
            // has been received.
            InvalidateDirtyBit();

            // Nothing below runs until OnDeserialize has stamped a receive time.
            if (m_LastClientSyncTime == 0f)
                return;

            // The authority only mirrors its live position into the target field and never
            // interpolates its own body. SyncNone and SyncTransform leave the target untouched.
            if (HasAuthority)
            {
                switch (SyncMode)
                {
                    case TransformSyncMode.SyncRigidbody2D:
                        m_TargetSyncPosition = m_RigidBody2D.position;
                        break;
                    case TransformSyncMode.SyncRigidbody3D:
                        m_TargetSyncPosition = m_RigidBody3D.position;
                        break;
                    case TransformSyncMode.SyncCharacterController:
                        m_TargetSyncPosition = transform.position;
                        break;
                }
                return;
            }
            // SyncTransform needs no per-step work, because UnserializeModeTransform applies
            // values directly on receipt.
            switch (SyncMode)
            {
                case TransformSyncMode.SyncNone:
                    break;
                case TransformSyncMode.SyncTransform:
                    break;
                case TransformSyncMode.SyncRigidbody2D:
                    InterpolateTransformMode2D();
                    break;
                case TransformSyncMode.SyncRigidbody3D:
                    InterpolateTransformMode3D();
                    break;
                case TransformSyncMode.SyncCharacterController:
                    InterpolateTransformModeCharacterController();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Moves the controller by the per-step slice computed on receipt, so it covers the
        /// received gap over one send interval in roughly equal steps. Rotation slerps with factor
        /// fixedDeltaTime × InterpolateRotation × 10, for example 0.02 × 1 × 10 = 0.2 of the
        /// remaining angle per step. Once more than a send interval has passed since the last
        /// receive, the slice is zeroed and the rest of the gap is closed in a single Move, so the
        /// body stops at the target instead of drifting on.
        /// </summary>
        void InterpolateTransformModeCharacterController()
        {
            // Skips all work when no step is pending and the rotation already matches the target.
            if (m_FixedPosDiff == Vector3.zero && transform.rotation == m_TargetSyncRotation3D) return;

            if (m_InterpolateMovement != 0f)
            {
                m_CharacterController.Move(m_FixedPosDiff * m_InterpolateMovement);
            }

            if (InterpolateRotation != 0)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, m_TargetSyncRotation3D, Time.fixedDeltaTime * m_InterpolateRotation * 10f);
            }

            bool changePos = Time.time - m_LastClientSyncTime > GetNetworkSendInterval();

            if (changePos)
            {

                m_FixedPosDiff = Vector3.zero;
                Vector3 newDiff = m_TargetSyncPosition - transform.position;
                m_CharacterController.Move(newDiff);
            }
        }

        /// <summary>
        /// Sets velocity so the remaining gap would be closed within one send interval. A target 1
        /// unit away with InterpolateMovement 1 and an interval of 0.2 gives 5 units per second.
        /// Rotation slerps by fixedDeltaTime × InterpolateRotation each step. Afterwards the target
        /// is pushed forward by a tenth of the received velocity times the step, so it keeps moving
        /// between updates.
        /// </summary>
        void InterpolateTransformMode3D()
        {

            if (m_InterpolateMovement != 0f)
            {
                Vector3 velocity = (m_TargetSyncPosition - m_RigidBody3D.position) * m_InterpolateMovement / GetNetworkSendInterval();
                m_RigidBody3D.velocity = velocity;
            }

            if (m_InterpolateRotation != 0f)
            {
                m_RigidBody3D.MoveRotation(Quaternion.Slerp(m_RigidBody3D.rotation, m_TargetSyncRotation3D, Time.fixedDeltaTime * m_InterpolateRotation));
            }

            m_TargetSyncPosition += m_TargetSyncVelocity * Time.fixedDeltaTime * 0.1f;
        }

        /// <summary>
        /// Same scheme as the 3D case, on x and y only. The rotation factor is divided by the send
        /// interval, for example 0.02 × 1 / 0.2 = 0.1 per step, and the slerped result goes back to
        /// the body as its z Euler angle.
        /// </summary>
        void InterpolateTransformMode2D()
        {

            if (m_InterpolateMovement != 0f)
            {
                Vector2 velocity = new Vector2((m_TargetSyncPosition.x - m_RigidBody2D.position.x),
                                              (m_TargetSyncPosition.y - m_RigidBody2D.position.y)
                                              );

                velocity = velocity * m_InterpolateMovement / GetNetworkSendInterval();
                m_RigidBody2D.velocity = velocity;
            }

            if (m_InterpolateRotation != 0f)
            {
                Quaternion rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0, 0, m_TargetSyncRotation2D), (Time.fixedDeltaTime * m_InterpolateRotation) / GetNetworkSendInterval());
                m_RigidBody2D.MoveRotation(rotation.eulerAngles.z);
            }

            m_TargetSyncPosition += m_TargetSyncVelocity * Time.fixedDeltaTime * 0.1f;
        }

        public override byte GetNetworkChannel()
        {
            return m_NetworkChannel;
        }

        public override float GetNetworkSendInterval()
        {
            return m_SendInterval;
        }

        /// <summary>
        /// For SyncNone it writes nothing and returns false. Every other listed mode writes its
        /// fields and returns true.
        /// </summary>
        public override bool OnSerialize(DataObject data, bool initialState)
        {
            switch (SyncMode)
            {
                case TransformSyncMode.SyncNone:
                    return false;
                case TransformSyncMode.SyncTransform:
                    SerializeModeTransform(data);
                    break;
                case TransformSyncMode.SyncRigidbody2D:
                    SerializeMode2D(data);
                    break;
                case TransformSyncMode.SyncRigidbody3D:
                    SerializeMode3D(data);
                    break;
                case TransformSyncMode.SyncCharacterController:
                    SerializeModeCharacterController(data);
                    break;
            }
            return true;
        }

        void SerializeModeTransform(DataObject data)
        {
            data.SetFloats(PositionKey, transform.position.ToArray());
            if (SyncRotationAxis != AxisSyncMode.None)
            {
                SerializeRotation3D(data, transform.rotation, SyncRotationAxis);
            }
            // Recording the sent pose resets the baseline that InvalidateDirtyBit measures
            // against.
            m_PrevPosition = transform.position;
            m_PrevRotation = transform.rotation;
        }

        void SerializeMode2D(DataObject data)
        {
            data.SetFloats(PositionKey, m_RigidBody2D.position.ToArray());
            data.SetFloats(VelocityKey, m_RigidBody2D.velocity.ToArray());

            // Only a single angle is ever sent for 2D, whatever axis mode other than None is set.
            if (SyncRotationAxis != AxisSyncMode.None)
            {
                // Wraps the angle into the 0..360 range: -90 % 360 is -90, which becomes 270, and
                // 450 becomes 90.
                float rot2D = m_RigidBody2D.rotation % 360f;
                if (rot2D < 0f)
                {
                    rot2D = rot2D + 360.0f;
                }

                WriteAngle(data, rot2D);
            }
            if (SyncSpin)
            {
                // Spin is a single float for 2D and is read back by UnserializeSpin2D.
                data.SetFloat(AngularVelocityKey, m_RigidBody2D.angularVelocity);
            }

            m_PrevPosition = m_RigidBody2D.position;
            m_PrevRotation = transform.rotation;
        }

        void SerializeMode3D(DataObject data)
        {
            data.SetFloats(PositionKey, m_RigidBody3D.position.ToArray());
            // The receiver uses this velocity both when snapping and when extrapolating its
            // target.
            data.SetFloats(VelocityKey, m_RigidBody3D.velocity.ToArray());

            if (SyncRotationAxis != AxisSyncMode.None)
            {
                SerializeRotation3D(data, m_RigidBody3D.rotation, SyncRotationAxis);
            }
            if (SyncSpin)
            {
                // Spin components follow the same axis selection as rotation.
                SerializeSpin3D(data, m_RigidBody3D.angularVelocity, SyncRotationAxis);
            }

            m_PrevPosition = m_RigidBody3D.position;
            m_PrevRotation = transform.rotation;
        }

        void SerializeModeCharacterController(DataObject data)
        {
            data.SetFloats(PositionKey, transform.position.ToArray());
            if (SyncRotationAxis != AxisSyncMode.None)
            {
                SerializeRotation3D(data, transform.rotation, SyncRotationAxis);
            }
            m_PrevPosition = transform.position;
            m_PrevRotation = transform.rotation;
        }

        /// <summary>
        /// Single-axis modes write one float, and multi-axis modes write a float array in x, y, z
        /// order. None writes nothing.
        /// </summary>
        void SerializeSpin3D(DataObject data, Vector3 angularVelocity, AxisSyncMode mode)
        {
            switch (mode)
            {
                case AxisSyncMode.AxisX:
                    data.SetFloat(AngularVelocityKey, angularVelocity.x);
                    break;
                case AxisSyncMode.AxisY:
                    data.SetFloat(AngularVelocityKey, angularVelocity.y);
                    break;
                case AxisSyncMode.AxisZ:
                    data.SetFloat(AngularVelocityKey, angularVelocity.z);
                    break;
                case AxisSyncMode.AxisXY:
                    float[] angular2DXY = { angularVelocity.x, angularVelocity.y };
                    data.SetFloats(AngularVelocityKey, angular2DXY);
                    break;
                case AxisSyncMode.AxisXZ:
                    float[] angular2DXZ = { angularVelocity.x, angularVelocity.z };
                    data.SetFloats(AngularVelocityKey, angular2DXZ);
                    break;
                case AxisSyncMode.AxisYZ:
                    float[] angular2DYZ = { angularVelocity.y, angularVelocity.z };
                    data.SetFloats(AngularVelocityKey, angular2DYZ);
                    break;
                case AxisSyncMode.AxisXYZ:
                    float[] angular3D = { angularVelocity.x, angularVelocity.y, angularVelocity.z };
                    data.SetFloats(AngularVelocityKey, angular3D);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Unity's Euler angles, each in the 0..360 range, are picked per axis mode. A single axis
        /// goes through WriteAngle, and several go through WriteAngles as an array in x, y, z
        /// order.
        /// </summary>
        void SerializeRotation3D(DataObject data, Quaternion rotation, AxisSyncMode mode)
        {
            switch (mode)
            {
                case AxisSyncMode.AxisX:
                    WriteAngle(data, rotation.eulerAngles.x);
                    break;
                case AxisSyncMode.AxisY:
                    WriteAngle(data, rotation.eulerAngles.y);
                    break;
                case AxisSyncMode.AxisZ:
                    WriteAngle(data, rotation.eulerAngles.z);
                    break;
                case AxisSyncMode.AxisXY:
                    float[] angle3DXY = { rotation.eulerAngles.x, rotation.eulerAngles.y };
                    WriteAngles(data, angle3DXY);
                    break;
                case AxisSyncMode.AxisXZ:
                    float[] angle3DXZ = { rotation.eulerAngles.x, rotation.eulerAngles.z };
                    WriteAngles(data, angle3DXZ);
                    break;
                case AxisSyncMode.AxisYZ:
                    float[] angle3DYZ = { rotation.eulerAngles.y, rotation.eulerAngles.z };
                    WriteAngles(data, angle3DYZ);
                    break;
                case AxisSyncMode.AxisXYZ:
                    float[] angle3D = { rotation.eulerAngles.x, rotation.eulerAngles.y, rotation.eulerAngles.z };
                    WriteAngles(data, angle3D);
                    break;
            }
        }

        /// <summary>
        /// With compression the cast drops the fraction, so 179.8 degrees is sent as 179. Any angle
        /// up to 360 fits in the 16-bit range.
        /// </summary>
        void WriteAngle(DataObject data, float angle)
        {
            switch (RotationSyncCompression)
            {
                case CompressionSyncMode.None:
                    data.SetFloat(AngleKey, angle);
                    break;
                case CompressionSyncMode.Low:
                case CompressionSyncMode.High:
                    data.SetInt16(AngleKey, (short)angle);
                    break;
            }
        }

        /// <summary>
        /// Applies the same compression rule to each element, keeping the array order.
        /// </summary>
        void WriteAngles(DataObject data, float[] angles)
        {
            switch (RotationSyncCompression)
            {
                case CompressionSyncMode.None:
                    data.SetFloats(AngleKey, angles);
                    break;
                case CompressionSyncMode.Low:
                case CompressionSyncMode.High:
                    data.SetInt16s(AngleKey, angles.Select(elem => (short)elem).ToArray());
                    break;
            }
        }

        /// <summary>
        /// Dispatches by SyncMode, then stamps the receive time even for SyncNone. That stamp
        /// enables FixedUpdate's interpolation branch and starts the send-interval timer the
        /// character controller path checks.
        /// </summary>
        public override void OnDeserialize(DataObject data, bool initialState)
        {
            switch (SyncMode)
            {
                case TransformSyncMode.SyncNone:
                    break;
                case TransformSyncMode.SyncTransform:
                    UnserializeModeTransform(data, initialState);
                    break;
                case TransformSyncMode.SyncRigidbody2D:
                    UnserializeMode2D(data, initialState);
                    break;
                case TransformSyncMode.SyncRigidbody3D:
                    UnserializeMode3D(data, initialState);
                    break;
                case TransformSyncMode.SyncCharacterController:
                    UnserializeModeCharacterController(data, initialState);
                    break;
                default:
                    break;
            }

            m_LastClientSyncTime = Time.time;
        }

        /// <summary>
        /// Snaps when the target is farther than SnapThreshold, then derives the per-step slice as
        /// gap / send interval × fixedDeltaTime. With a 1-unit gap, an interval of 0.2 and a step
        /// of 0.02, the slice is 0.1, about ten steps. After a snap both the gap and the slice are
        /// zero.
        /// </summary>
        void UnserializeModeCharacterController(DataObject data, bool initialState)
        {
            if (m_CharacterController == null)
                return;

            m_TargetSyncPosition = data.GetValue<float[]>(PositionKey).ToVector3();

            //position
            {
                float delta = (transform.position - m_TargetSyncPosition).magnitude;
                if (delta > SnapThreshold)
                {
                    transform.position = m_TargetSyncPosition;
                }

                Vector3 position = gameObject.transform.position;
                Vector3 diff = m_TargetSyncPosition - position;
                Vector3 velocity = diff / GetNetworkSendInterval();
                m_FixedPosDiff = velocity * Time.fixedDeltaTime;
            }

            if (SyncRotationAxis != AxisSyncMode.None)
            {
                m_TargetSyncRotation3D = UnserializeRotation3D(data);
            }


            // Zero interpolation settings apply rotation or position directly, bypassing the
            // smoothing in FixedUpdate.
            if (InterpolateRotation == 0.0f)
            {
                transform.rotation = m_TargetSyncRotation3D;
            }

            if (m_InterpolateMovement == 0f)
            {
                transform.position = m_TargetSyncPosition;
            }
            //skip interpolation for the first message
            if (initialState)
            {
                transform.rotation = m_TargetSyncRotation3D;
            }
        }

        /// <summary>
        /// Reads target position and velocity, both required keys in this mode. A gap larger than
        /// SnapThreshold teleports the body and sets its velocity; smaller gaps are left to
        /// InterpolateTransformMode3D.
        /// </summary>
        void UnserializeMode3D(DataObject data, bool initialState)
        {
            if (m_RigidBody3D == null)
                return;

            m_TargetSyncPosition = data.GetValue<float[]>(PositionKey).ToVector3();
            m_TargetSyncVelocity = data.GetValue<float[]>(VelocityKey).ToVector3();

            if (SyncRotationAxis != AxisSyncMode.None)
            {
                m_TargetSyncRotation3D = UnserializeRotation3D(data);
            }
            if (SyncSpin)
            {
                m_TargetSyncAngularVelocity3D = UnserializeSpin3D(data, SyncRotationAxis);
            }

            float delta = Vector3.Distance(m_RigidBody3D.position, m_TargetSyncPosition);
            if (delta > SnapThreshold)
            {
                m_RigidBody3D.position = m_TargetSyncPosition;
                m_RigidBody3D.velocity = m_TargetSyncVelocity;
            }

            if (InterpolateRotation == 0.0f)
            {
                m_RigidBody3D.rotation = m_TargetSyncRotation3D;
                if (SyncSpin)
                {
                    m_RigidBody3D.angularVelocity = m_TargetSyncAngularVelocity3D;
                }
            }

            if (m_InterpolateMovement == 0f)
            {
                m_RigidBody3D.position = m_TargetSyncPosition;
            }

        }

        /// <summary>
        /// Rebuilds angular velocity from the axes the mode names and leaves the others at zero.
        /// The single-value or array form read must match what the sender wrote for the same mode.
        /// </summary>
        Vector3 UnserializeSpin3D(DataObject data, AxisSyncMode axisSyncMode)
        {
            Vector3 spin = Vector3.zero;
            switch (axisSyncMode)
            {
                case AxisSyncMode.AxisX:
                    var angleX = ReadSpin(data);
                    spin.Set(angleX, 0f, 0f);
                    break;
                case AxisSyncMode.AxisY:
                    var angleY = ReadSpin(data);
                    spin.Set(0f, angleY, 0f);
                    break;
                case AxisSyncMode.AxisZ:
                    var angleZ = ReadSpin(data);
                    spin.Set(0f, 0f, angleZ);
                    break;
                case AxisSyncMode.AxisXY:
                    float[] angleXY = ReadSpins(data);
                    spin.Set(angleXY[0], angleXY[1], 0f);
                    break;
                case AxisSyncMode.AxisXZ:
                    float[] angleXZ = ReadSpins(data);
                    spin.Set(angleXZ[0], 0f, angleXZ[1]);
                    break;
                case AxisSyncMode.AxisYZ:
                    float[] angleYZ = ReadSpins(data);
                    spin.Set(0f, angleYZ[0], angleYZ[1]);
                    break;
                case AxisSyncMode.AxisXYZ:
                    float[] angleXYZ = ReadSpins(data);
                    spin.Set(angleXYZ[0], angleXYZ[1], angleXYZ[2]);
                    break;
            }
            return spin;
        }

        /// <summary>
        /// Arrays are read as Vector2 and stored in the Vector3 targets, so z is always zero here.
        /// </summary>
        void UnserializeMode2D(DataObject data, bool initialState)
        {
            if (m_RigidBody2D == null)
                return;

            m_TargetSyncPosition = data.GetValue<float[]>(PositionKey).ToVector2();
            m_TargetSyncVelocity = data.GetValue<float[]>(VelocityKey).ToVector2();

            if (SyncRotationAxis != AxisSyncMode.None)
            {
                m_TargetSyncRotation2D = UnserializeRotation2D(data);
            }
            if (SyncSpin)
            {
                m_TargetSyncAngularVelocity2D = UnserializeSpin2D(data);
            }

            float delta = Vector2.Distance(m_RigidBody2D.position, m_TargetSyncPosition);
            if (delta > SnapThreshold)
            {
                m_RigidBody2D.position = m_TargetSyncPosition;
                m_RigidBody2D.velocity = m_TargetSyncVelocity;
            }

            if (InterpolateRotation == 0.0f)
            {
                m_RigidBody2D.rotation = m_TargetSyncRotation2D;
                if (SyncSpin)
                {
                    m_RigidBody2D.angularVelocity = m_TargetSyncAngularVelocity2D;
                }
            }

            if (m_InterpolateMovement == 0f)
            {
                m_RigidBody2D.position = m_TargetSyncPosition;
            }

            //skip interpolation for the first message
            if (initialState)
            {
                m_RigidBody2D.rotation = m_TargetSyncRotation2D;
            }
        }

        float UnserializeSpin2D(DataObject data)
        {
            return ReadSpin(data);
        }

        float UnserializeRotation2D(DataObject data)
        {
            return ReadAngle(data);
        }

        /// <summary>
        /// Applies the received position and rotation immediately, with no snap threshold and no
        /// smoothing.
        /// </summary>
        void UnserializeModeTransform(DataObject data, bool initialState)
        {

            transform.position = data.GetValue<float[]>(PositionKey).ToVector3();
            if (SyncRotationAxis != AxisSyncMode.None)
            {
                transform.rotation = UnserializeRotation3D(data);
            }
        }

        /// <summary>
        /// Starts from identity and fills only the synced axes, so unsynced axes come back as zero
        /// degrees. For example, AxisY with 90 yields a pure 90-degree turn about y.
        /// </summary>
        Quaternion UnserializeRotation3D(DataObject data)
        {
            Quaternion rotation = Quaternion.identity;
            Vector3 euler = Vector3.zero;
            switch (SyncRotationAxis)
            {
                case AxisSyncMode.AxisX:
                    var angleX = ReadAngle(data);
                    euler.Set(angleX, 0f, 0f);
                    rotation.eulerAngles = euler;
                    break;
                case AxisSyncMode.AxisY:
                    var angleY = ReadAngle(data);
                    euler.Set(0f, angleY, 0f);
                    rotation.eulerAngles = euler;
                    break;
                case AxisSyncMode.AxisZ:
                    var angleZ = ReadAngle(data);
                    euler.Set(0f, 0f, angleZ);
                    rotation.eulerAngles = euler;
                    break;
                case AxisSyncMode.AxisXY:
                    float[] angleXY = ReadAngles(data);
                    euler.Set(angleXY[0], angleXY[1], 0f);
                    rotation.eulerAngles = euler;
                    break;
                case AxisSyncMode.AxisXZ:
                    float[] angleXZ = ReadAngles(data);
                    euler.Set(angleXZ[0], 0f, angleXZ[1]);
                    rotation.eulerAngles = euler;
                    break;
                case AxisSyncMode.AxisYZ:
                    float[] angleYZ = ReadAngles(data);
                    euler.Set(0f, angleYZ[0], angleYZ[1]);
                    rotation.eulerAngles = euler;
                    break;
                case AxisSyncMode.AxisXYZ:
                    float[] angleXYZ = ReadAngles(data);
                    euler.Set(angleXYZ[0], angleXYZ[1], angleXYZ[2]);
                    rotation.eulerAngles = euler;
                    break;
            }
            return rotation;
        }

        /// <summary>
        /// Compressed values come back as whole degrees. A compression value outside the enum
        /// yields 0.
        /// </summary>
        float ReadAngle(DataObject data)
        {
            switch (RotationSyncCompression)
            {
                case CompressionSyncMode.None:
                    return data.GetValue<float>(AngleKey);
                case CompressionSyncMode.Low:
                case CompressionSyncMode.High:
                    return data.GetValue<short>(AngleKey);
            }
            return 0f;
        }

        /// <summary>
        /// A compression value outside the enum yields null.
        /// </summary>
        float[] ReadAngles(DataObject data)
        {
            switch (RotationSyncCompression)
            {
                case CompressionSyncMode.None:
                    return data.GetValue<float[]>(AngleKey);
                case CompressionSyncMode.Low:
                case CompressionSyncMode.High:
                    var angle = data.GetValue<short[]>(AngleKey);
                    return angle.Select(item => (float)item).ToArray();
            }
            return null;
        }

        /// <summary>
        /// Spin is never compressed, unlike angles.
        /// </summary>
        float ReadSpin(DataObject data)
        {
            return data.GetValue<float>(AngularVelocityKey);
        }

        float[] ReadSpins(DataObject data)
        {
            return data.GetValue<float[]>(AngularVelocityKey);
        }

        /// <summary>
        /// Marks the component dirty on joining a room, so its pose is flagged for sending even if
        /// the object has not moved.
        /// </summary>
        public override void OnJoinedRoom(byte playerNum)
        {
            DirtyBit = true;
        }
    }
}
