-- Import Media Pro's Lightroom Classic plug-in. The program writes it into Lightroom's
-- Modules folder (LightroomService.InstallPlugin); QueueWatcher.lua does the work.
return {
  LrSdkVersion = 12.0,
  LrSdkMinimumVersion = 6.0,
  LrToolkitIdentifier = 'com.importmediapro.lightroom',
  LrPluginName = 'Import Media Pro',
  LrInitPlugin = 'QueueWatcher.lua',
  -- Run QueueWatcher.lua when Lightroom starts, not only when the plug-in is first used.
  LrForceInitPlugin = true,
  VERSION = { major = 1, minor = 0, revision = 0, build = 0 },
}
