/*
 * Evaluates a piecewise linear curve through the given points. GetValueFor sorts the points by x,
 * takes the first segment whose right end is at or past x, and interpolates on it. Values below
 * the range extend the first segment and values above extend the last. ToString joins the points
 * with semicolons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Assets.Script
{
	class LinearScaling
	{
		private readonly List<Vector2> _dataPoints;

		public LinearScaling(List<Vector2> dataPoints)
		{
			_dataPoints = dataPoints;
		}

		public float GetValueFor(float x)
		{

			var orderedData = _dataPoints.OrderBy(d => d.x).ToList();

			if (_dataPoints.Count == 1)
			{
				return _dataPoints[0].y;
			}
			for (int i = 0; i < _dataPoints.Count-1; i++)
			{
				if (orderedData[i + 1].x >= x || i == _dataPoints.Count - 2 /*catch end*/)
				{
					return orderedData[i].y + ((orderedData[i + 1].y - orderedData[i].y) /
								(orderedData[i + 1].x - orderedData[i].x) *
							    (x - orderedData[i].x));
				}
			}

			// Reached only for an empty list.
			throw new Exception("Linear Scaling Error");

		}
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < _dataPoints.Count; i++)
			{
				if (i == _dataPoints.Count - 1)
				{
					sb.Append(_dataPoints[i].ToString());
				}
				else
				{
					sb.Append(_dataPoints[i] + ";");
				}
			}
			return sb.ToString();
		}
	}
}
