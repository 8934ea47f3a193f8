using UnityEngine;

public class ccar : MonoBehaviour
{
    public Vector3 centerOfMassOffset;
    public WheelCollider wheelFL;
    public WheelCollider wheelFR;
    public WheelCollider wheelRL;
    public WheelCollider wheelRR;
    public Transform wheelFLTrans;
    public Transform wheelFRTrans;
    public Transform wheelRLTrans;
    public Transform wheelRRTrans;
    void Start()
    {
        rigidbody.centerOfMass = centerOfMassOffset + rigidbody.centerOfMass;
    }
    void Update()
    {
        float spin = 360f * Time.deltaTime / 60f;
        wheelFLTrans.Rotate(wheelFL.rpm * spin, 0, 0);
        wheelFRTrans.Rotate(wheelFR.rpm * spin, 0, 0);
        wheelRLTrans.Rotate(wheelRL.rpm * spin, 0, 0);
        wheelRRTrans.Rotate(wheelRR.rpm * spin, 0, 0);
    }
}
