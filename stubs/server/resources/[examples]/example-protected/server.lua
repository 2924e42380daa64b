-- Runs the sealed loader.rfp, which rf-license decrypts only while this product is licensed.
-- Console command example_protected_status: what rf-license says of this product.
local function loadProtected()
    local code = exports['rf-license']:LoadProtectedPayload('example-protected', GetCurrentResourceName(), 'loader.rfp')
    if code ~= '' then
        load(code)()
    end
    return code
end

RegisterCommand('example_protected_status', function()
    print('example-protected authorized: ' .. tostring(exports['rf-license']:IsAuthorized('example-protected')))
    print('example-protected status: ' .. exports['rf-license']:GetLicenseStatus('example-protected'))
    print('example-protected payload: "' .. loadProtected() .. '"')
end, true)
