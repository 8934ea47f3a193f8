/*
 * Represents an axis-aligned box by its minimum corner and extent, and tests whether a point lies
 * inside it, faces included.
 */
using UnityEngine;

namespace AssemblyCSharp {
    public class Box {

        public Vector3 start;
        public Vector3 size;

        public Box(Vector3 start, Vector3 size)
        {
            this.start = start;
            this.size = size;
        }

        public bool IsInside(Vector3 point)
        {
            // If any size component is negative, end falls below start on that axis, so every
            // point tests outside.
            Vector3 end = this.start + this.size;
            return this.start.x <= point.x && point.x <= end.x &&
                this.start.y <= point.y && point.y <= end.y &&
                this.start.z <= point.z && point.z <= end.z;

        }
    }
}
