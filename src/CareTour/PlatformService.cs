/*
 * Gives shared code one static entry point to device-specific services resolved through the
 * Xamarin.Forms DependencyService. These are a dialer, a platform object for files, updates, maps
 * and app control, a device object for Wi-Fi, camera, settings and feedback, and speech input.
 * Each service is fetched on first use and cached in a static field. When a service is absent,
 * file, path, update and map calls throw PlatformNotSupportedException, while the other calls
 * return false or a default value, or do nothing.
 */
using System;
using System.IO;

using Xamarin.Forms;

using SignaturePad.Forms;
using CareTour.Views;

namespace CareTour
{
  public static class PlatformService
  {
    static IDialer m_dialer;
    /// <summary>
    /// The ?? keeps querying DependencyService again while the result is null, so a service
    /// registered later is still picked up; once found, it is kept for the life of the process. The
    /// platform, device and speech properties follow the same pattern.
    /// </summary>
    static IDialer dialer => m_dialer ?? (m_dialer = DependencyService.Get<IDialer>(DependencyFetchTarget.GlobalInstance));

    /// <summary>
    /// Returns false for a blank number or a missing dialer without calling it; otherwise it passes
    /// on the dialer's own result.
    /// </summary>
    public static bool Dial(string number)
    {
      if (string.IsNullOrWhiteSpace(number))
      {
        return false;
      }

      if (dialer == null)
      {
        return false;
      }

      return dialer.Dial(number);
    }

    static IPlatform m_platform;
    static IPlatform platform => m_platform ?? (m_platform = DependencyService.Get<IPlatform>(DependencyFetchTarget.GlobalInstance));

    public static DateTime LaunchTime
    {
      get
      {
        if (platform != null)
        {
          return platform.LaunchTime;
        }
        // DateTime.MinValue stands for an unknown launch time when no platform is present.
        return DateTime.MinValue;
      }
    }

    static string m_VersionName;
    public static string VersionName
    {
      get
      {
        // The version is cached only once it is non-empty, so an empty or null version from the
        // platform is requested again on the next read.
        if (string.IsNullOrEmpty(m_VersionName))
        {
          if (platform != null)
          {
            m_VersionName = platform.VersionName;
          }
        }
        // Never returns null: callers get an empty string when no version could be obtained.
        return m_VersionName ?? string.Empty;
      }
    }

    public static string DatabaseDir
    {
      get
      {
        // Paths and file access have no fallback value, so with no platform this throws instead of
        // returning a default.
        if (platform == null)
        {
          throw new PlatformNotSupportedException();
        }
        return platform.DatabaseDir;
      }
    }

    public static string LocalPath
    {
      get
      {
        if (platform == null)
        {
          throw new PlatformNotSupportedException();
        }
        return platform.LocalPath;
      }
    }

    public static string UpdatePath
    {
      get
      {
        if (platform == null)
        {
          throw new PlatformNotSupportedException();
        }
        return platform.UpdatePath;
      }
    }

    public static void InstallUpdate()
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      platform.InstallUpdate();
    }

    /// <summary>
    /// Does nothing when no platform is present.
    /// </summary>
    public static void CloseApp()
    {
      if (platform != null)
      {
        platform.CloseApp();
      }
    }

    public static bool Exists(string path)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      return platform.Exists(path);
    }

    public static Stream OpenFile(string path, bool writeable = false)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      return platform.OpenFile(path, writeable);
    }

    public static byte[] ReadFile(string path)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      return platform.ReadFile(path);
    }

    public static void SaveFile(string path, byte[] data)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      platform.SaveFile(path, data);
    }

    public static void CopyFile(string source, string target)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      platform.CopyFile(source, target);
    }

    public static byte[] Compress(byte[] data)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      return platform.Compress(data);
    }

    public static byte[] Decompress(byte[] data)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      return platform.Decompress(data);
    }

    static IDevice m_device;
    static IDevice device => m_device ?? (m_device = DependencyService.Get<IDevice>(DependencyFetchTarget.GlobalInstance));

    /// <summary>
    /// Unlike VersionName, DeviceInfo returns null when no device service exists or when the
    /// service itself returned null.
    /// </summary>
    static string m_DeviceInfo;
    public static string DeviceInfo()
    {
      if (string.IsNullOrEmpty(m_DeviceInfo))
      {
        if (device != null)
        {
          m_DeviceInfo = device.GetInfo();
        }
      }
      return m_DeviceInfo;
    }

    public static bool IsWifiConnected()
    {
      if (device != null)
      {
        return device.IsWifiConnected();
      }
      return false;
    }

    public static bool IsWifiEnabled()
    {
      if (device != null)
      {
        return device.IsWifiEnabled();
      }
      return false;
    }

    public static void EnableWiFi()
    {
      if (device != null)
      {
        device.EnableWifi();
      }
    }

    public static void DisableWiFi()
    {
      if (device != null)
      {
        device.DisableWifi();
      }
    }

    public static void Maps(string address)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      platform.Maps(address);
    }

    public static void Maps(double latitude, double longitude)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      platform.Maps(latitude, longitude);
    }

    public static void Navigate(string address)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      platform.Navigate(address);
    }

    public static void Navigate(double latitude, double longitude)
    {
      if (platform == null)
      {
        throw new PlatformNotSupportedException();
      }
      platform.Navigate(latitude, longitude);
    }

    public static bool IsCameraAuthorized()
    {
      if (device != null)
      {
        return device.IsCameraAuthorized();
      }
      return false;
    }

    public static void OpenSettings()
    {
      if (device != null)
      {
        device.OpenSettings();
      }
    }

    public static void Beep()
    {
      // Runs on a thread-pool task and returns at once. The caller does not wait for the sound,
      // and an exception inside the task is not passed back.
      System.Threading.Tasks.Task.Run(() =>
      {
        device?.Beep();
      });
    }

    /// <summary>
    /// The duration is in milliseconds, 500 by default, and is handed to the device unchanged on a
    /// thread-pool task.
    /// </summary>
    public static void Vibrate(long milliseconds = 500)
    {
      System.Threading.Tasks.Task.Run(() =>
      {
        device?.Vibrate(milliseconds);
      });
    }

    static ISpeech m_speech;
    static ISpeech speech => m_speech ?? (m_speech = DependencyService.Get<ISpeech>(DependencyFetchTarget.GlobalInstance));

    public static bool IsSpeechInputAvailable()
    {
      if (speech != null)
      {
        return speech.IsSpeechInputAvailable();
      }
      return false;
    }

    /// <summary>
    /// Both callbacks are handed to the speech service as given, and onError may be left null.
    /// Without a speech service nothing starts and neither callback is invoked.
    /// </summary>
    public static void StartSpeechInput(Action<string, bool> onResult, Action<string> onError = null)
    {
      if (speech != null)
      {
        speech.Start(onResult, onError);
      }
    }

    public static void StopSpeechInput()
    {
      if (speech != null)
      {
        speech.Stop();
      }
    }
  }
}
