/*
 * Maps the version JSON: build ID and archive URL under response.
 */
using System;

namespace AmazingUpdater
{
  internal class Response
  {
    public string code;
    public Version response;

    public class Version
    {
      public int ID;
      public string url;
    }
  }
}
