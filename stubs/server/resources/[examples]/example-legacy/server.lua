-- Console command example_legacy_status: what rf-license says of this product.
RegisterCommand('example_legacy_status', function()
    print('example-legacy authorized: ' .. tostring(exports['rf-license']:IsAuthorized('example-legacy')))
    print('example-legacy status: ' .. exports['rf-license']:GetLicenseStatus('example-legacy'))
end, true)
