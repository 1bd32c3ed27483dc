# 生成严格保护的 AppLocker 策略：其他账户不受限，所选账户只能运行白名单中的程序。
# 结构与家庭版策略相同（四组规则，每组一条“所有人允许”和一条“所选账户拒绝 + 例外”）。
param(
    [Parameter(Mandatory = $true)][string]$UserSid,
    [Parameter(Mandatory = $true)][string]$OutputPath,
    [string[]]$ApprovedFile = @(),
    [hashtable]$InboxPackagePublisher = @{},
    [string[]]$ApprovedPackageFamily = @(),
    [switch]$ExactApprovedFiles
)
$ErrorActionPreference = 'Stop'

$sid = New-Object Security.Principal.SecurityIdentifier($UserSid)
if (-not $sid.IsAccountSid() -or $sid.Value -ne $UserSid) { throw '请选择有效的本地标准账户。' }

# 不要求逐个精确的白名单时，开机启动项中的程序也一并放行。
$files = @($ApprovedFile)
if (-not $ExactApprovedFiles -and (Get-Variable -Name StartupApplications -ErrorAction SilentlyContinue)) {
    $files += @($StartupApplications)
}
$files = @($files | Where-Object { $_ } | Sort-Object -Unique)

$windowsPaths = @('%WINDIR%\explorer.exe', '%SYSTEM32%\userinit.exe', '%SYSTEM32%\sihost.exe', '%SYSTEM32%\taskhostw.exe',
    '%SYSTEM32%\RuntimeBroker.exe', '%SYSTEM32%\ApplicationFrameHost.exe', '%SYSTEM32%\ctfmon.exe', '%SYSTEM32%\dllhost.exe',
    '%SYSTEM32%\conhost.exe', '%SYSTEM32%\msiexec.exe')

$document = New-Object Xml.XmlDocument
$root = $document.AppendChild($document.CreateElement('AppLockerPolicy'))
$root.SetAttribute('Version', '1')

function New-Condition([string]$type) {
    if ($type -eq 'Appx') { return New-PublisherCondition '*' '*' }
    $condition = $document.CreateElement('FilePathCondition')
    $condition.SetAttribute('Path', '*')
    return $condition
}

function New-PublisherCondition([string]$publisher, [string]$product) {
    $condition = $document.CreateElement('FilePublisherCondition')
    $condition.SetAttribute('PublisherName', $publisher)
    $condition.SetAttribute('ProductName', $product)
    $condition.SetAttribute('BinaryName', '*')
    $range = $condition.AppendChild($document.CreateElement('BinaryVersionRange'))
    $range.SetAttribute('LowSection', '0.0.0.0')
    $range.SetAttribute('HighSection', '*')
    return $condition
}

function New-Rule([string]$type, [string]$sid, [string]$action, [string]$name) {
    $rule = $document.CreateElement($(if ($type -eq 'Appx') { 'FilePublisherRule' } else { 'FilePathRule' }))
    $rule.SetAttribute('Id', [guid]::NewGuid().ToString('D'))
    $rule.SetAttribute('Name', $name)
    $rule.SetAttribute('Description', $name)
    $rule.SetAttribute('UserOrGroupSid', $sid)
    $rule.SetAttribute('Action', $action)
    $conditions = $rule.AppendChild($document.CreateElement('Conditions'))
    [void]$conditions.AppendChild((New-Condition $type))
    return $rule
}

$deny = @{}
foreach ($type in @('Exe', 'Msi', 'Script', 'Appx')) {
    $collection = $root.AppendChild($document.CreateElement('RuleCollection'))
    $collection.SetAttribute('Type', $type)
    $collection.SetAttribute('EnforcementMode', 'AuditOnly')
    [void]$collection.AppendChild((New-Rule $type 'S-1-1-0' 'Allow' 'Other accounts'))
    $deny[$type] = $collection.AppendChild((New-Rule $type $UserSid 'Deny' 'Protected account'))
}

function Add-Exception([string]$type, $condition) {
    $rule = $deny[$type]
    $exceptions = $rule.SelectSingleNode('Exceptions')
    if (-not $exceptions) { $exceptions = $rule.AppendChild($document.CreateElement('Exceptions')) }
    [void]$exceptions.AppendChild($condition)
}

foreach ($path in $windowsPaths) {
    $condition = $document.CreateElement('FilePathCondition')
    $condition.SetAttribute('Path', $path)
    Add-Exception 'Exe' $condition
}

$seen = @{}
foreach ($file in $files) {
    $type = switch ([IO.Path]::GetExtension($file).ToLowerInvariant()) { '.exe' { 'Exe' } '.msi' { 'Msi' } default { throw '白名单只接受 EXE 或 MSI。' } }
    $hash = (Get-AppLockerFileInformation -Path $file).Hash
    if ($seen.ContainsKey($hash.HashDataString)) { continue }
    $seen[$hash.HashDataString] = $true
    $condition = $document.CreateElement('FileHashCondition')
    $entry = $condition.AppendChild($document.CreateElement('FileHash'))
    $entry.SetAttribute('Type', 'SHA256')
    $entry.SetAttribute('Data', $hash.HashDataString)
    $entry.SetAttribute('SourceFileName', [IO.Path]::GetFileName($file))
    $entry.SetAttribute('SourceFileLength', [string](Get-Item -LiteralPath $file).Length)
    Add-Exception $type $condition
}

$families = @($ApprovedPackageFamily)
$packages = @(Get-AppxPackage -AllUsers -PackageTypeFilter Main | Where-Object {
    $_.SignatureKind -in @('System', 'Store') -and $_.Status -eq 'Ok' -and
    (($InboxPackagePublisher.ContainsKey($_.Name) -and $_.Publisher -eq $InboxPackagePublisher[$_.Name]) -or
     $families -contains $_.PackageFamilyName)
} | Sort-Object PackageFamilyName -Unique)
foreach ($family in $families) {
    if (-not ($packages | Where-Object PackageFamilyName -eq $family)) { throw '已安装应用列表有变化，请重新打开向导。' }
}
foreach ($package in $packages) { Add-Exception 'Appx' (New-PublisherCondition $package.Publisher $package.Name) }

$document.Save($OutputPath)
