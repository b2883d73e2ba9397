using System;

namespace BRINOFEN
{
  /// <summary>
  /// Matrix helpers on float arrays in column-major order: element (row r, column c) of a 4x4 is
  /// m[c * 4 + r], so the translation sits in m[12..14]; a 3x3 is m[c * 3 + r]. Results go to the
  /// last argument.
  /// </summary>
  public class mxMatrix
  {
    public static void identityMatrix3x3( float[] m )
    {
      Array.Clear(m, 0, 9);
      m[0] = m[4] = m[8] = 1.0f;
    }

    public static void identityMatrix4x4( float[] m )
    {
      Array.Clear(m, 0, 16);
      m[0] = m[5] = m[10] = m[15] = 1.0f;
    }

    public static void copyMatrix4x4( float[] dst, float[] src )
    {
      Array.Copy(src, dst, 16);
    }

    public static bool isIdentityMatrix4x4( float[] m )
    {
      for ( int i = 0; i < 16; ++i )
      {
        if ( m[i] != ( i % 5 == 0 ? 1.0f : 0.0f ) )
        {
          return false;
        }
      }
      return true;
    }

    //! result = a * b, so b is applied first; result may be a or b.
    public static void multiplyMatrix4x4( float[] a, float[] b, float[] result )
    {
      float[] r = new float[16];
      for ( int c = 0; c < 4; ++c )
      {
        for ( int row = 0; row < 4; ++row )
        {
          r[c * 4 + row] = a[row] * b[c * 4] + a[4 + row] * b[c * 4 + 1] + a[8 + row] * b[c * 4 + 2] + a[12 + row] * b[c * 4 + 3];
        }
      }
      Array.Copy(r, result, 16);
    }

    //! Transforms a point: rotation, scale and translation.
    public static void multiplyMatrix4x4Vector3( float[] m, float[] v, float[] result )
    {
      float x = v[0], y = v[1], z = v[2];
      result[0] = m[0] * x + m[4] * y + m[8] * z + m[12];
      result[1] = m[1] * x + m[5] * y + m[9] * z + m[13];
      result[2] = m[2] * x + m[6] * y + m[10] * z + m[14];
    }

    //! Transforms a normal by a normal matrix (see computeNormalMatrix4x4) and normalizes it.
    public static void multiplyMatrix4x4Normal( float[] m, float[] n, float[] result )
    {
      float x = m[0] * n[0] + m[4] * n[1] + m[8] * n[2];
      float y = m[1] * n[0] + m[5] * n[1] + m[9] * n[2];
      float z = m[2] * n[0] + m[6] * n[1] + m[10] * n[2];
      float length = (float)Math.Sqrt(x * x + y * y + z * z);
      if ( length > 0 )
      {
        x /= length; y /= length; z /= length;
      }
      result[0] = x;
      result[1] = y;
      result[2] = z;
    }

    //! The inverse transpose of the upper 3x3 of m, without translation.
    public static void computeNormalMatrix4x4( float[] m, float[] result )
    {
      // Cofactor matrix of the upper 3x3 (cRC for row R, column C); the inverse transpose is the
      // cofactor matrix over the determinant.
      float c00 = m[5] * m[10] - m[9] * m[6];
      float c01 = m[9] * m[2] - m[1] * m[10];
      float c02 = m[1] * m[6] - m[5] * m[2];
      float c10 = m[8] * m[6] - m[4] * m[10];
      float c11 = m[0] * m[10] - m[8] * m[2];
      float c12 = m[4] * m[2] - m[0] * m[6];
      float c20 = m[4] * m[9] - m[8] * m[5];
      float c21 = m[8] * m[1] - m[0] * m[9];
      float c22 = m[0] * m[5] - m[4] * m[1];
      float det = m[0] * c00 + m[4] * c01 + m[8] * c02;
      float inv = det != 0 ? 1.0f / det : 1.0f;

      identityMatrix4x4(result);
      result[0] = c00 * inv; result[4] = c01 * inv; result[8] = c02 * inv;
      result[1] = c10 * inv; result[5] = c11 * inv; result[9] = c12 * inv;
      result[2] = c20 * inv; result[6] = c21 * inv; result[10] = c22 * inv;
    }

    //! result = m * (x, y, z); texture transforms use (u, v, 1).
    public static void multiplyMatrix3x3Vector3( float[] m, float[] v, float[] result )
    {
      float x = v[0], y = v[1], z = v[2];
      result[0] = m[0] * x + m[3] * y + m[6] * z;
      result[1] = m[1] * x + m[4] * y + m[7] * z;
      result[2] = m[2] * x + m[5] * y + m[8] * z;
    }

    //! Rotates m in its plane by angle degrees: m = R(angle) * m.
    public static void rotateMatrix3x3( float angle, float[] m )
    {
      double a = angle * Math.PI / 180.0;
      float cos = (float)Math.Cos(a), sin = (float)Math.Sin(a);
      for ( int c = 0; c < 3; ++c )
      {
        float x = m[c * 3], y = m[c * 3 + 1];
        m[c * 3] = cos * x - sin * y;
        m[c * 3 + 1] = sin * x + cos * y;
      }
    }
  }
}
